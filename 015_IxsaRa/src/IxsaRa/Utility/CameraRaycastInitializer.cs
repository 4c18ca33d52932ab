/*
 * Adds a CameraRaycastObject to a given GameObject and sets it up for ray hit tests. The defaults
 * are a 16 by 16 texture and a very narrow field of view, with near and far clip planes of 0.01
 * and 100.
 */
using UnityEngine;
using IxsaRa.CameraRaycast;

/// <summary>
/// Static class to set up CameraRaycast object on camera
/// </summary>
namespace IxsaRa.Utility {
    public static class CameraRaycastInitializer {

        /// <summary>
        /// Add necessaary compoinents to camera gameobject
        /// </summary>
        public static CameraRaycastObject CreateCameraRaycastInstance(
            GameObject go,
            int textureWidth = 16,
            int textureHeight = 16,
            float fieldOfView = 0.0001f,
            float nearClipPlane = 0.01f,
            float farClipPlane = 100f,
            bool useIds = true
        ) {

            CameraRaycastObject cameraRaycastObject = go.AddComponent<CameraRaycastObject>();
            // The GameObject's own transform is passed to Initialize along with the sizes, planes
            // and useIds.
            cameraRaycastObject.Initialize(textureWidth, textureHeight, fieldOfView, go.transform, nearClipPlane, farClipPlane, false, useIds, false);

            // Toggles the "Ignore Raycast" and "Avatars" layers in the culling mask.
            cameraRaycastObject.ToggleCullingMask("Ignore Raycast");
            cameraRaycastObject.ToggleCullingMask("Avatars");
            cameraRaycastObject.RegisterLicense("YOUR_LICENSE_NAME", "YOUR_LICENSE_KEY");
            return cameraRaycastObject;

        } // CreateCameraRaycastInstance

    }

}
