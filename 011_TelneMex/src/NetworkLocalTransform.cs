/*
 * Reads and writes position, rotation and scale relative to the parent through the
 * NetworkTransformBehaviour overrides. The index argument is ignored, so every index maps to this
 * one transform.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex {
	public class NetworkLocalTransform : NetworkTransformBehaviour {
		public override Vector3 GetPosition(uint index) {
			return transform.localPosition;
		}

		public override Quaternion GetRotation(uint index) {
			return transform.localRotation;
		}

		public override Vector3 GetScale(uint index) {
			return transform.localScale;
		}

		public override void SetPosition(Vector3 pos, uint index) {
			transform.localPosition = pos;
		}
		public override void SetRotation(Quaternion rot, uint index) {
			transform.localRotation = rot;
		}
		public override void SetScale(Vector3 scale, uint index) {
			transform.localScale = scale;
		}
	}
}
