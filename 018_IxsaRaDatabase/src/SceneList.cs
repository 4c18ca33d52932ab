using System;
using System.Collections.Generic;

namespace IxsaRa.Database
{
    /// <summary>
    /// The scene list as the server sends it, wrapped as {"list": [...]}.
    /// </summary>
    [System.Serializable]
    public class SceneList
    {
        public List<SceneReference> list = new List<SceneReference>();

        /// <summary>
        /// Sorts the scenes by their display name.
        /// </summary>
        public void Sort()
        {
            list.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        }
    }

    [System.Serializable]
    public class StringList
    {
        public List<string> list = new List<string>();
    }
}
