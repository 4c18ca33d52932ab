/*
 * Registers its GameObject for camera raycasting in Start and deregisters it in OnDestroy,
 * recursing into children only when recursive is set.
 */
using IxsaRa.CameraRaycast;
using UnityEngine;

namespace IxsaRa.Core
{
    public class RegisterForCameraRaycast : MonoBehaviour
    {
        public bool recursive = false;

        void Start()
        {
            CameraRaycastObjectRegistration.instance.RegisterObject(gameObject, recursive);
        }
        private void OnDestroy()
        {
            CameraRaycastObjectRegistration.instance.DeregisterObject(gameObject, recursive);
        }
    }
}
