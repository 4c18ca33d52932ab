namespace IxsaRa.Database
{
    /// <summary>
    /// The newest release of an app for a platform: its version text and download URL.
    /// </summary>
    [System.Serializable]
    public class AppRelease
    {
        public string version;
        public string url;
    }
}
