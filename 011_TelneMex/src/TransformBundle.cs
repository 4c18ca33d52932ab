using Newtonsoft.Json;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// A simple bundle of Unity transform properties to be sent across the network.
    /// </summary>
    public class TransformBundle {
        /// <summary>
        /// A snapshot of local-space values, so applying it under a different parent gives a
        /// different world pose.
        /// </summary>
        public double timestamp;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;

        public TransformBundle(double _timestamp, Vector3 _position, Quaternion _rotation, Vector3 _scale) {
            timestamp = _timestamp;
            position = _position;
            rotation = _rotation;
            scale = _scale;
        }

        /// <summary>
        /// Reads local position, rotation and scale, matching what Apply writes back.
        /// </summary>
        public TransformBundle(double _timestamp, Transform _transform) : this(_timestamp, _transform.localPosition, _transform.localRotation, _transform.localScale) {
        }

        /// <summary>
        /// Applies transform properties to the desired Unity transform.
        /// </summary>
        public void Apply(Transform _transform) {
            // Position, rotation and scale are set separately; no timestamp check happens here, so
            // the caller decides whether the snapshot is stale.
            _transform.localPosition = position;
            _transform.localRotation = rotation;
            _transform.localScale = scale;
        }
    }
}
