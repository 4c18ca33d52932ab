/*
 * A local-space transform that raises positionUpdated with each value passed to SetPosition, after
 * it has been written.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex {

	// This type just for testing.
	public class NetworkLocalTransformWithEvent : NetworkLocalTransform {
		public UnityEvent<Vector3> positionUpdated = new UnityEvent<Vector3>();

		public override void SetPosition(Vector3 pos, uint index) {
			transform.localPosition = pos;
			positionUpdated.Invoke(pos);
		}
	}

}
