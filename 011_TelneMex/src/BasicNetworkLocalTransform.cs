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
	public class BasicNetworkLocalTransform : INetworkTransformTarget {
		// the component to synchronize
		private Transform transform;

		public BasicNetworkLocalTransform(Transform transform) {
			this.transform = transform;
		}

		public Vector3 GetPosition(uint index) {
			return transform.localPosition;
		}

		public Quaternion GetRotation(uint index) {
			return transform.localRotation;
		}

		public Vector3 GetScale(uint index) {
			return transform.localScale;
		}

		public void SetPosition(Vector3 pos, uint index) {
			transform.localPosition = pos;
		}
		public void SetRotation(Quaternion rot, uint index) {
			transform.localRotation = rot;
		}
		public void SetScale(Vector3 scale, uint index) {
			transform.localScale = scale;
		}

		public void SetTransform(Vector3 pos, Quaternion rot, Vector3 scale, uint index) {
			transform.localPosition = pos;
			transform.localRotation = rot;
			transform.localScale = scale;
		}

		public void SetTransformParent(uint parent, uint index, bool worldPositionStays = true) {
			Debug.LogWarning("SetTransformParent NYI here.");
		}
	}
}
