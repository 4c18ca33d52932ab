/*
 * Wraps one name string in a serializable object with a public, writable field.
 */
namespace IxsaRa.Core
{
    [System.Serializable]
    public class ToolDescription
    {
        public string name;

        /// <summary>
        /// Stores the argument unchanged, including null or empty strings.
        /// </summary>
        public ToolDescription(string name)
        {
            this.name = name;
        }
    }
}
