/*
 * A NetworkObject that owns a list of interpolated transforms, one per uint index, with itself as
 * the target of each. Subclasses therefore map each index to their own position, rotation and
 * scale. Update ticks every transform each frame. OnDestroy runs the base cleanup first, then each
 * transform's own OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelneMex
{
    public abstract class NetworkTransformListObject : NetworkObject, INetworkTransformTarget
    {
        public abstract Vector3 GetPosition(uint index);
        public abstract Quaternion GetRotation(uint index);
        public abstract Vector3 GetScale(uint index);
        public abstract void SetPosition(Vector3 pos, uint index);
        public abstract void SetRotation(Quaternion rot, uint index);
        public abstract void SetScale(Vector3 scale, uint index);

        /// <summary>
        /// Tops the list up to count. With 2 held and count 5, AddTransforms(3) appends indices 2,
        /// 3 and 4. A count at or below the current size gives zero or a negative number, and the
        /// loop then adds nothing.
        /// </summary>
        internal override void CreateNeccessaryTransforms(int count)
        {
            AddTransforms(count - networkTransforms.Count);
        }

        protected void AddTransforms(int count)
        {
            // New indices continue from the current size, so each transform's index equals its
            // position in the list.
            uint start = (uint)networkTransforms.Count;
            for (uint i = 0u; i < count; ++i) {
                networkTransforms.Add(new InterpolatedNetworkTransform(this, this, start + i));
            }
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            foreach (var t in networkTransforms) {
                t.OnDestroy();
            }
        }

        protected virtual void Update() {
            foreach (var t in networkTransforms) {
                t.Update();
            }
        }

        public void ClearHistory()
        {
            foreach(var t in networkTransforms) {
                t.ClearHistory();
            }
        }

        public void SetTransformParent(uint parent, uint index, bool worldPositionStays = true)
        {
            Debug.LogWarning("SetTransformParent NYI here.");
        }

        public virtual void SetTransform(Vector3 pos, Quaternion rot, Vector3 scale, uint index)
        {
            SetPosition(pos, index);
            SetRotation(rot, index);
            SetScale(scale, index);
        }

        /// <summary>
        /// A transform's position in this list is the index it was given on creation.
        /// </summary>
        public List<NetworkTransformBase> networkTransforms = new List<NetworkTransformBase>();
    }
}
