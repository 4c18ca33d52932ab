using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Utility
{
    /// <summary>
    /// GameObject hierarchy helpers used across the application (menus look their controls up by
    /// name, managers find sibling objects under the ApplicationManager).
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Depth-first search below parent (parent itself excluded, inactive children included) for
        /// the first GameObject with the given name; null when there is none.
        /// </summary>
        public static GameObject FindRecursive(this GameObject parent, string name)
        {
            if (parent == null)
            {
                return null;
            }
            foreach (Transform child in parent.transform)
            {
                if (child.name == name)
                {
                    return child.gameObject;
                }
                GameObject found = FindRecursive(child.gameObject, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The same search for callers that import this class with <c>using static</c> and call it by
        /// its simple name (extension methods are not found that way).
        /// </summary>
        public static GameObject FindRecursive(Object parent, string name)
        {
            return FindRecursive(parent as GameObject, name);
        }

        /// <summary>The direct children of parent, in sibling order.</summary>
        public static List<GameObject> GetChildrenAsList(this GameObject parent)
        {
            List<GameObject> children = new List<GameObject>();
            foreach (Transform child in parent.transform)
            {
                children.Add(child.gameObject);
            }
            return children;
        }
    }
}
