using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// One received pose with the sender's time stamp and the local time it was buffered.
    /// </summary>
    public struct TransformSnapshot : Snapshot {
        public double remoteTime { get; set; }
        public double localTime { get; set; }
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;

        public TransformSnapshot(double remoteTime, double localTime, Vector3 position, Quaternion rotation, Vector3 scale) {
            this.remoteTime = remoteTime;
            this.localTime = localTime;
            this.position = position;
            this.rotation = rotation;
            this.scale = scale;
        }

        /// <summary>
        /// Linear position and scale, spherical rotation; t = 0 gives from, t = 1 gives to.
        /// </summary>
        public static TransformSnapshot Interpolate(TransformSnapshot from, TransformSnapshot to, double t) {
            float f = (float)t;
            return new TransformSnapshot(
                from.remoteTime + (to.remoteTime - from.remoteTime) * t,
                from.localTime + (to.localTime - from.localTime) * t,
                Vector3.Lerp(from.position, to.position, f),
                Quaternion.Slerp(from.rotation, to.rotation, f),
                Vector3.Lerp(from.scale, to.scale, f));
        }
    }
}
