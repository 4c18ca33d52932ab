/*
 * Saves and restores the pose of this object's transform as JSON, in parent space when applyLocal
 * is true and in world space otherwise. GetData takes a fresh snapshot every time, and FromJson
 * writes the parsed values straight back to the transform.
 */
using UnityEngine;

namespace IxsaRa.Interactables
{
    public class SerializableTransform : JsonSerializable
    {
        [System.Serializable]
        public class TransformData
        {
            public Vector3 position = Vector3.zero;
            public Quaternion rotation = Quaternion.identity;
            public Vector3 scale = Vector3.zero;

            public TransformData(Vector3 position, Quaternion rotation, Vector3 scale)
            {
                this.position = position;
                this.rotation = rotation;
                this.scale = scale;
            }

            public TransformData() { }
        }

        /// <summary>
        /// Controls both reading and writing, so data must be applied with the same setting it was
        /// captured with.
        /// </summary>
        public bool applyLocal = true;

        [Header("Debug")]
        [SerializeField]
        private TransformData transformData = new TransformData();
        public override string ToJson()
        {
            return JsonUtility.ToJson(GetData());
        }

        public override void FromJson(string json)
        {
            transformData = JsonUtility.FromJson<TransformData>(json);
            if (applyLocal)
            {
                this.gameObject.transform.localPosition = transformData.position;
                this.gameObject.transform.localRotation = transformData.rotation;
                this.gameObject.transform.localScale = transformData.scale;
            }
            else
            {
                this.gameObject.transform.position = transformData.position;
                this.gameObject.transform.rotation = transformData.rotation;
                // Scale stays local in both modes because Unity's world scale, lossyScale, is
                // read-only; GetData reads localScale for the same reason.
                this.gameObject.transform.localScale = transformData.scale;
            }
        }

        public TransformData GetData()
        {
            if (applyLocal)
            {
                transformData = new TransformData(transform.localPosition, transform.localRotation, transform.localScale);
            }
            else
            {
                transformData = new TransformData(transform.position, transform.rotation, transform.localScale);
            }
            return transformData;
        }
    }
}
