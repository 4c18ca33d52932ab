using System;
using UnityEngine;

namespace WorldLock
{
    /// <summary>
    /// What is kept about one anchor across sessions: its logical id, the platform ids of the AR
    /// anchor, its last known world pose and the world reference expressed in the anchor's frame.
    /// </summary>
    [Serializable]
    public class AnchorRecord
    {
        public Guid logicalId;
        public string arTrackableId;
        public string platformUuid;
        public string userLabel;
        public SerializablePose lastKnownWorldPose;
        public SerializableMatrix4x4 referenceFromAnchor;
        public DateTime createdUtc;
        public DateTime lastUpdatedUtc;
    }

    [Serializable]
    public struct SerializablePose
    {
        public Vector3 position;
        public Quaternion rotation;

        public SerializablePose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public static SerializablePose FromPose(Pose pose)
        {
            return new SerializablePose(pose.position, pose.rotation);
        }
    }

    /// <summary>A Matrix4x4 as 16 floats in column-major order (m00, m10, m20, m30, m01, ...).</summary>
    [Serializable]
    public struct SerializableMatrix4x4
    {
        public float[] m;

        public static SerializableMatrix4x4 FromMatrix(Matrix4x4 matrix)
        {
            var values = new float[16];
            for (int i = 0; i < 16; i++) values[i] = matrix[i];
            return new SerializableMatrix4x4 { m = values };
        }

        /// <summary>Identity when no values are stored.</summary>
        public Matrix4x4 ToMatrix()
        {
            if (m == null || m.Length != 16) return Matrix4x4.identity;
            var matrix = new Matrix4x4();
            for (int i = 0; i < 16; i++) matrix[i] = m[i];
            return matrix;
        }
    }
}
