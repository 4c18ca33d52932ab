// Stand-in for UnityEngine.LayerMask (Unity engine): 32-bit layer mask and the layer name table.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        // Unity's built-in layers plus the project's own (no TagManager here; slots 8+ are assigned in order).
        internal static readonly string[] layerNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "AnnotationEdit", "Avatars", "HandInteractor", "NavigationObstacles", "", "", "", "",
            "", "", "", "", "", "", "", "",
            "", "", "", "", "", "", "", "",
        };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(layerNames, layerName);
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }
}
