/*
 * A NetworkHierarchyObject that drives one transform, index 0, through a NetworkTransformBase.
 * Awake creates an InterpolatedNetworkTransform only if none was assigned before it runs. Update
 * ticks that transform each frame unless transformMode is LocalOnly; disabling the object clears
 * its history, and destroying it releases it. ToJSONExtra and FromJSONExtra save and restore local
 * position, Euler rotation and scale, the same local-space values the Transform holds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TelneMex
{
    public abstract class NetworkTransformObject : NetworkHierarchyObject, INetworkTransformTarget
    {
        public NetworkTransformBase networkTransform;
        public NetworkTransformMode transformMode;

        public abstract Vector3 GetPosition(uint index);
        public abstract Quaternion GetRotation(uint index);
        public abstract Vector3 GetScale(uint index);
        public abstract void SetPosition(Vector3 pos, uint index);
        public abstract void SetRotation(Quaternion rot, uint index);
        public abstract void SetScale(Vector3 scale, uint index);
        public abstract void SetTransformParent(uint parent, uint index, bool worldPositionStays = true);

        /// <summary>
        /// Reads false while there is no inner transform, and sets are ignored then; a real change
        /// also clears its network state.
        /// </summary>
        public bool highPrecision {
            get {
                return (networkTransform == null) ? 
                    false : networkTransform.highPrecision; }
            set {
                if (networkTransform != null && 
                    networkTransform.highPrecision != value) {
                    networkTransform.highPrecision = value;
                        networkTransform.ClearNetworkState();
                }
            }
        }

        /// <summary>
        /// The transform is created before base.Awake, so the base setup already sees it; one
        /// assigned earlier is kept.
        /// </summary>
        protected override void Awake() {
            if (networkTransform == null) {
                networkTransform = new InterpolatedNetworkTransform(
                    this, this, 0u);
            }
            base.Awake();
        }

        /// <summary>
        /// The base cleanup runs first, then the inner transform's OnDestroy, and the field is
        /// nulled after.
        /// </summary>
        protected override void OnDestroy() {
            base.OnDestroy();
            if (networkTransform != null) {
                networkTransform.OnDestroy();
                networkTransform = null;
            }
        }

        /// <summary>
        /// History is cleared before base.OnDisable runs, so positions recorded before disabling
        /// are dropped.
        /// </summary>
        protected override void OnDisable() {
            if (networkTransform != null) {
                networkTransform.ClearHistory();
            }
            base.OnDisable();
        }

        /// <summary>
        /// ServerONLY ticks just like Interpolated; only LocalOnly skips. There is no null check
        /// here, so this relies on Awake having created the transform.
        /// </summary>
        protected virtual void Update() {
            if (transformMode != NetworkTransformMode.LocalOnly) {
                networkTransform.Update();
            }
        }

        public virtual void SetTransform(Vector3 pos, Quaternion rot, Vector3 scale, uint index)
        {
            SetPosition(pos, index);
            SetRotation(rot, index);
            SetScale(scale, index);
        }

        /// <summary>
        /// Rotation is stored as localEulerAngles: a 90° turn about Y becomes (0, 90, 0), and
        /// FromJSONExtra rebuilds it with Quaternion.Euler.
        /// </summary>
        protected override void ToJSONExtra(JObject config)
        {
            Transform t = this.gameObject.transform;
            config["position"] = JToken.FromObject(t.localPosition, JsonSerializationSettings.jsonSerializer);
            config["rotation"] = JToken.FromObject(t.localEulerAngles, JsonSerializationSettings.jsonSerializer);
            config["scale"] = JToken.FromObject(t.localScale, JsonSerializationSettings.jsonSerializer);
        }

        /// <summary>
        /// Each key is optional; a missing key leaves that part of the transform unchanged.
        /// </summary>
        protected override void FromJSONExtra(JObject config)
        {
            if (config["position"] != null) {
                transform.localPosition = config["position"].ToObject<Vector3>();
            }
            if (config["rotation"] != null) {
                transform.localRotation = Quaternion.Euler(config["rotation"].ToObject<Vector3>());
            }
            if (config["scale"] != null) {
                transform.localScale = config["scale"].ToObject<Vector3>();
            }
        }

    }
}
