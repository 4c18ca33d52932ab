using UnityEngine;
using IxsaRa.CameraRaycast;

namespace IxsaRa.Navigation
{
    /// <summary>
    /// Builds the narrow probe cameras the navigation code uses for raycasts and depth sampling.
    /// </summary>
    public static class NavigationCameraRaycastInitializer
    {
        /// <summary>
        /// Creates an instance of the CameraRaycastObject class in a given GameObject
        /// and sets its parameters to the specified values.
        /// </summary>
        /// <param name="go">The GameObject to add the CameraRaycastObject component to.</param>
        /// <param name="textureWidth">The width of the texture to use for raycasting.</param>
        /// <param name="textureHeight">The height of the texture to use for raycasting.</param>
        /// <param name="fieldOfView">The field of view to use for raycasting.</param>
        /// <param name="nearClipPlane">The near clip plane to use for raycasting.</param>
        /// <param name="farClipPlane">The far clip plane to use for raycasting.</param>
        public static CameraRaycastObject CreateCameraRaycastInstance(GameObject go,
                                                                                    int textureWidth = 16,
                                                                                    int textureHeight = 16,
                                                                                    float fieldOfView = 0.0001f,
                                                                                    float nearClipPlane = 0.01f,
                                                                                    float farClipPlane = 100f,
                                                                                    bool useIds = true)
        {
            // Adds a new component on every call, so calling twice on the same GameObject gives
            // two raycast objects.
            CameraRaycastObject cameraRaycastObject = go.AddComponent<CameraRaycastObject>();

            cameraRaycastObject.Initialize(textureWidth,
                                            textureHeight,
                                            fieldOfView,
                                            go.transform,
                                            nearClipPlane,
                                            farClipPlane,
                                            false,
                                            useIds,
                                            false);

            // Toggles flip the current state of the named layers, so calling them a second time
            // would bring those layers back.
            cameraRaycastObject.ToggleCullingMask("Ignore Raycast");
            cameraRaycastObject.ToggleCullingMask("Avatars");

            cameraRaycastObject.RegisterLicense("LICENSE_NAME_PLACEHOLDER", "LICENSE_KEY_PLACEHOLDER");


            return cameraRaycastObject;
        }
    }
}
