/*
 * World-space get and set for the object's single Transform on top of NetworkTransformObject, with
 * the index ignored. Reads return position, rotation and lossyScale; writes set world position and
 * rotation directly.
 */
using UnityEngine;

namespace TelneMex
{
    public class NetworkWorldspaceTransformObject : NetworkTransformObject {
        public override Vector3 GetPosition(uint index) {
            return transform.position;
        }

        public override Quaternion GetRotation(uint index) {
            return transform.rotation;
        }

        public override Vector3 GetScale(uint index) {
            return transform.lossyScale;
        }

        public override void SetPosition(Vector3 pos, uint index) {
            transform.position = pos;
        }

        public override void SetRotation(Quaternion rot, uint index) {
            transform.rotation = rot;
        }

        public override void SetTransformParent(uint parent, uint index, bool worldPositionStays = true) {
            Debug.LogWarning("SetTransformParent NYI here.");
        }

        /// <summary>
        /// With no parent the scale is local already. Otherwise the parent's inverse world matrix
        /// maps it back to local space; because lossyScale is an approximation, under a rotated,
        /// unevenly scaled parent the result may not match exactly.
        /// </summary>
        public override void SetScale(Vector3 scale, uint index) {
            if (transform.parent == null) {
                transform.localScale = scale;
            }
            else {
                transform.localScale =
                    ((transform.parent.transform.localToWorldMatrix.inverse *
                    Matrix4x4.Scale(scale))).lossyScale;
            }
        }
    }
}
