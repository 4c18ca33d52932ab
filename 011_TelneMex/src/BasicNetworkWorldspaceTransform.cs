using UnityEngine;
using System.Collections; // IEnumerator
using System.Collections.Generic; // Dictionary
using System.Collections.ObjectModel; // IReadOnlyDictionary
#if !UNITY_2019_3_OR_NEWER
#else
using UnityEngine.LowLevel;
#endif
using UnityEngine.Serialization;
using TelneMex;

namespace TelneMex {

	// This is a barebones class, implementing the bare very basics in world space.
	public class BasicNetworkWorldspaceTransform : INetworkTransformTarget {
		// the component to synchronize
		private Transform transform;

		public BasicNetworkWorldspaceTransform(Transform transform) {
			this.transform = transform;
		}

		public Vector3 GetPosition(uint index) {
			return transform.position;
		}

		public Quaternion GetRotation(uint index) {
			return transform.rotation;
		}

		public Vector3 GetScale(uint index) {
			return transform.lossyScale;
		}

		public void SetPosition(Vector3 pos, uint index) {
			transform.position = pos;
		}
		public void SetRotation(Quaternion rot, uint index) {
			transform.rotation = rot;
		}
		public void SetScale(Vector3 scale, uint index) {
			if(transform.parent == null) {
				transform.localScale = scale;
			} else {
				Matrix4x4 mat = transform.parent.transform.localToWorldMatrix; // may be expensive...
				transform.localScale = ((mat.inverse * Matrix4x4.Scale(scale)).lossyScale);
			}
		}

		public void SetTransform(Vector3 pos, Quaternion rot, Vector3 scale, uint index) {
			transform.position = pos;
			transform.rotation = rot;
			SetScale(scale, index);
		}

		public void SetTransformParent(uint parent, uint index, bool worldPositionStays = true) {
			Debug.LogWarning("SetTransformParent NYI here.");
		}
	}
}
