/*
 * Parent-relative get and set pair for a NetworkTransformObject. Getters always report local
 * values, but each setter does nothing while transformMode is LocalOnly, so in that mode the
 * transform keeps its current values.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex {
	public class NetworkLocalTransformObject : NetworkTransformObject {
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
			if (transformMode != NetworkTransformMode.LocalOnly) {
				transform.localPosition = pos;
			}
		}
		public override void SetRotation(Quaternion rot, uint index) {
			if (transformMode != NetworkTransformMode.LocalOnly) {
				transform.localRotation = rot;
			}
		}
		public override void SetScale(Vector3 scale, uint index) {
			if (transformMode != NetworkTransformMode.LocalOnly) {
				transform.localScale = scale;
			}
		}
		/// <summary>
		/// Reparenting is not done here: the call only logs a warning and the hierarchy stays as
		/// is.
		/// </summary>
		public override void SetTransformParent(uint parent, uint index, bool worldPositionStays = true) {
			Debug.LogWarning("SetTransformParent NYI here.");
		}
	}
}
