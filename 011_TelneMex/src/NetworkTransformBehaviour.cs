/*
 * A MonoBehaviour base that synchronises one Unity Transform over the network. Register builds an
 * InterpolatedNetworkTransform with this component as its target and index. Until Register runs,
 * the inner transform is null: Update skips it through the null-conditional, but Teleport and
 * highPrecision need Register to have run first. Subclasses supply the six get/set methods that
 * turn an index into real values.
 */
using UnityEngine;

namespace TelneMex
{
    public abstract class NetworkTransformBehaviour : MonoBehaviour, INetworkTransformTarget, INetworkTransformBehaviour
    {
        public abstract Vector3 GetPosition(uint index);
        public abstract Quaternion GetRotation(uint index);
        public abstract Vector3 GetScale(uint index);
        public abstract void SetPosition(Vector3 pos, uint index);
        public abstract void SetRotation(Quaternion rot, uint index);
        public abstract void SetScale(Vector3 scale, uint index);

        /// <summary>
        /// Setting the value it already has does nothing; an actual change also clears the inner
        /// transform's network state.
        /// </summary>
        public bool highPrecision {
            get { return networkTransform.highPrecision; }
            set {
                if (networkTransform.highPrecision != value) {
                    networkTransform.highPrecision = value;
                    networkTransform.ClearNetworkState();
                }
            }
        }

        /// <summary>
        /// The inner transform gets its own OnDestroy, then the field is nulled so Update no longer
        /// drives it.
        /// </summary>
        void OnDestroy()
        {
            if (networkTransform != null) {
                networkTransform.OnDestroy();
                networkTransform = null;
            }
        }

        void Update()
        {
            networkTransform?.Update();
        }

        public void SetTransformParent(uint parent, uint index, bool worldPositionStays = true)
        {
            Debug.LogWarning("SetTransformParent NYI here.");
        }

        /// <summary>
        /// Virtual so a subclass can set all three at once; by default it applies position, then
        /// rotation, then scale.
        /// </summary>
        public virtual void SetTransform(Vector3 pos, Quaternion rot, Vector3 scale, uint index)
        {
            SetPosition(pos, index);
            SetRotation(rot, index);
            SetScale(scale, index);
        }

        public void Teleport()
        {
            networkTransform.Teleport();
        }

        /// <summary>
        /// Each call builds a new InterpolatedNetworkTransform for this component. The index is
        /// stored first so this field and the new transform hold the same value.
        /// </summary>
        public void Register(NetworkObject nobj, uint _index)
        {
            index = _index;
            networkTransform  = new InterpolatedNetworkTransform(nobj, this, index);
        }

        public Transform GetTransform()
        {
            return this.transform;
        }

        /// <summary>
        /// Null until Register runs, and null again after OnDestroy.
        /// </summary>
        protected InterpolatedNetworkTransform networkTransform;
        protected uint index;
    }
}
