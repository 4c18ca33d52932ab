/*
 * Syncs one transform in world or parent-relative space, picked by the worldspace flag, which
 * every getter and setter checks on each call.
 */
using UnityEngine;

namespace TelneMex {
	public class NetworkTransform : NetworkTransformBehaviour {
		public bool worldspace = false;

		public override Vector3 GetPosition(uint index) {
			return worldspace ? this.transform.position : this.transform.localPosition;
		}

		public override Quaternion GetRotation(uint index) {
			return worldspace ? this.transform.rotation : this.transform.localRotation;
		}

		/// <summary>
		/// lossyScale is approximate under rotated or skewed parents, so a world-space round trip
		/// may not restore scale exactly.
		/// </summary>
		public override Vector3 GetScale(uint index) {
			return worldspace ? this.transform.lossyScale : this.transform.localScale;
		}

		public override void SetPosition(Vector3 pos, uint index) {
			if(worldspace) {
				this.transform.position = pos;
			}else{
				this.transform.localPosition = pos;
			}
		}
		public override void SetRotation(Quaternion rot, uint index) {
			if (worldspace) {
				this.transform.rotation = rot;
			} else {
				this.transform.localRotation = rot;
			}
		}
		public override void SetScale(Vector3 scale, uint index) {
			if (worldspace) {
				// Without a parent, world and local scale coincide.
				if (this.transform.parent == null) {
					this.transform.localScale = scale;
				} else {
					// World scale cannot be assigned directly, so the parent's inverse matrix is
					// multiplied by the target scale. For example, parent scale 2 and target 4
					// give localScale 2.
					Matrix4x4 mat = this.transform.parent.transform.localToWorldMatrix; // may be expensive...
					this.transform.localScale = (mat.inverse * Matrix4x4.Scale(scale)).lossyScale;
				}
			}else {
				this.transform.localScale = scale;
			}
		}
	}
}
