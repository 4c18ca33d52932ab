using System;
using UnityEngine;

namespace IxsaRa.Core
{
    /// <summary>
    /// A transform's local pose as plain data, for network properties. Nowhere is the position
    /// used to park points that must not be seen.
    /// </summary>
    [Serializable]
    public class SimpleTransform
    {
        public static readonly Vector3 Nowhere = new Vector3(0f, -100000f, 0f);

        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 scale = Vector3.one;

        public SimpleTransform()
        {
        }

        public SimpleTransform(Transform transform)
        {
            position = transform.localPosition;
            rotation = transform.localRotation;
            scale = transform.localScale;
        }
    }
}
