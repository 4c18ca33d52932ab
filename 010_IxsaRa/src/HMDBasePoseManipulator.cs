/*
 * Each frame, after the Update calls, finds the camera's pose in the tracking space offset's local
 * frame. It copies that pose's horizontal position and its yaw onto this object's local transform,
 * at a fixed height.
 */
using UnityEngine;
using UnityEngine.InputSystem.XR;

namespace IxsaRa
{
    namespace ViewingSetupModule
    {
        // Places the base game object below the camera, relative to the tracking space offset,
        // and turns it to follow the camera's heading around the vertical axis.
        public class HMDBasePoseManipulator : MonoBehaviour
        {
            public GameObject cameraGO;
            public GameObject trackingSpaceOffsetGO;
            
            private void LateUpdate()
            {
                var toApp = trackingSpaceOffsetGO.transform.worldToLocalMatrix * cameraGO.transform.localToWorldMatrix;

                var camPitchDown = toApp.rotation * Vector3.forward;
                var camYawRight = toApp.rotation * Vector3.right;

                var tmpRot = Quaternion.identity;

                // Within 15 degrees of straight down, the flattened forward vector would be near
                // zero. In that case yaw comes from the flattened right vector, turned -90 degrees
                // about Y.
                if (Vector3.SignedAngle(camPitchDown, Vector3.down, camYawRight) > 15)
                {
                    camPitchDown.y = 0;
                    tmpRot = Quaternion.LookRotation(camPitchDown);
                }
                else
                {
                    camYawRight.y = 0;
                    tmpRot = Quaternion.LookRotation(camYawRight) * Quaternion.Euler(0, -90, 0);
                }

                // Height is always -0.2, whatever the camera's height.
                var pos = new Vector3(toApp.GetPosition().x, -0.2f, toApp.GetPosition().z);

                transform.localPosition = pos;
                transform.localRotation = tmpRot;
            }
        }
    }
}
