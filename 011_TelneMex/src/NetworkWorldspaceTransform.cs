/*
 * Implements the target methods in world space for a single Transform, ignoring the index.
 * Position and rotation are read and written as world values, and scale is read as lossyScale.
 * SetScale writes the scale directly when there is no parent; otherwise it converts the wanted
 * world scale to a local one.
 */
using UnityEngine;

namespace TelneMex
{
    public class NetworkWorldspaceTransform : NetworkTransformBehaviour {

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

        /// <summary>
        /// Uses the parent's inverse world matrix times a scale matrix. Example: for a parent
        /// scaled (2,2,2) with no rotation, a wanted (4,4,4) gives a localScale of (2,2,2).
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
