/*
 * Each LateUpdate copies the master camera's background colour and clear flags to the slave
 * camera, writing only when a value differs, so both eye cameras clear the same way.
 */
using UnityEngine;

namespace IxsaRa.ViewingSetupModule
{
    public class SyncStereoCameras : MonoBehaviour
    {
        public Camera masterCamera = null;
        public Camera slaveCamera = null;

        void Start()
        {
            
        }

        void LateUpdate()
        {
            if (slaveCamera.backgroundColor != masterCamera.backgroundColor)
            {
                slaveCamera.backgroundColor = masterCamera.backgroundColor;
            }

            if (slaveCamera.clearFlags != masterCamera.clearFlags)
            {
                slaveCamera.clearFlags = masterCamera.clearFlags;
            }
        }
    }
}
