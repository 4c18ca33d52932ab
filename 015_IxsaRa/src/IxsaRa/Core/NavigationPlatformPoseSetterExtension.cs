/*
 * Moves the navigation platform to a pose derived from the active viewing setup's device type,
 * using either scene bounds or the tracked camera's pose. Each public entry point reads the
 * viewing setup and navigation platform from their singletons, computes a position, rotation and
 * scale, and passes them to ApplyNavigationPose. ApplyNavigationPose always requests an animated
 * transition and chooses the reference mode for portal devices. Enclosure and CAVE setups are
 * positioned directly; Window, Tablet and Mobile portals also correct for the camera's offset
 * relative to the platform. SnapToHomePose skips the pose math and asks the platform to reset
 * itself.
 */
using UnityEngine;
using IxsaRa.ViewingSetupModule;
using IxsaRa.Navigation;
using System.Threading.Tasks;
using UnityEngine.XR.Interaction.Toolkit;

namespace IxsaRa.Core
{
    public class NavigationPlatformPoseSetterExtension : MonoBehaviour
    {
        // Start is called before the first frame update
        void Start()
        {
            
        }

        // Update is called once per frame
        void Update()
        {
            
        }

        /// <summary>
        /// Frames the whole scene: scale grows with the largest scene dimension, and the position
        /// is the scene center minus a device-specific offset multiplied by that scale. Device
        /// types other than Enclosure, CAVE, Window, Tablet and Mobile get the scene center,
        /// identity rotation and unit scale.
        /// </summary>
        public async Task SnapToSceneCenter()
        {
            IxsaRa.ViewingSetupModule.ViewingSetup vs = ViewingSetupManager.instance.GetViewingSetup();

            // Both offsets are in unscaled platform units and are multiplied by the computed scale
            // before being subtracted from the scene center.
            Vector3 defaultEnclosurePosition = new Vector3(0f, 1.65f, 0.6f);
            Vector3 defaultPortalPosition = new Vector3(0f, -0.3f, 0.75f);
            Vector3 sceneCenter = SceneManager.instance.GetSceneCenter();
            Vector3 sceneDimensions = SceneManager.instance.GetSceneDimensions();
            // Any size whose length is below that of the unit cube (about 1.73) becomes the unit
            // cube. For example, (1, 1, 0.5) has length 1.5 and becomes (1, 1, 1), so small scenes
            // are never framed at a scale below 1.
            if (sceneDimensions.magnitude < Vector3.one.magnitude)
            {
                sceneDimensions = Vector3.one;
            }

            Vector3 calculatedPos = sceneCenter;
            Quaternion calculatedRot = Quaternion.identity;
            Vector3 calculatedScale = Vector3.one;
            // if its CAVE or enclosure
            if (vs.deviceType == ViewingSetup.DeviceType.Enclosure || vs.deviceType == ViewingSetup.DeviceType.CAVE)
            {
                // Example: dimensions (4, 2, 3) give scale 4, so the position becomes sceneCenter
                // minus (0, 6.6, 2.4).
                float sceneMaxDim = Mathf.Max(sceneDimensions.x, sceneDimensions.y, sceneDimensions.z);
                calculatedScale = new Vector3(sceneMaxDim, sceneMaxDim, sceneMaxDim);
                calculatedPos -= defaultEnclosurePosition * calculatedScale.x;
            }
            // if its a portal: Window, Tablet, Mobile
            else if (vs.deviceType == ViewingSetup.DeviceType.Window || vs.deviceType == ViewingSetup.DeviceType.Tablet || vs.deviceType == ViewingSetup.DeviceType.Mobile)
            {
                // Portals use the largest dimension divided by 1.5. For example, dimensions (3, 1,
                // 1) give scale 2, and the position becomes sceneCenter minus (0, -0.6, 1.5).
                float sceneMaxDim = (Mathf.Max(sceneDimensions.x, sceneDimensions.y, sceneDimensions.z) / 1.5f);
                calculatedScale = new Vector3(sceneMaxDim, sceneMaxDim, sceneMaxDim);
                calculatedPos -= defaultPortalPosition * calculatedScale.x;
                // check, if we are using the sample scene setup, that has a moved camera (moved away from 0,0,0 and rotated)
                GameObject referenceObject = vs.GetCameraGO(0);
                // Only the camera's yaw is kept, so pitch and roll of the tracked camera do not
                // tilt the result.
                Matrix4x4 referenceObjectTransformMatrix = Matrix4x4.TRS(referenceObject.transform.position, Quaternion.Euler(0f, referenceObject.transform.rotation.eulerAngles.y, 0f), referenceObject.transform.lossyScale);

                GameObject knownDefaultNavigationGO = NavigationInitializer.instance.GetNavigationPlatform().gameObject;
                Matrix4x4 knownDefaultNavigationTransformMatrix = Matrix4x4.TRS(knownDefaultNavigationGO.transform.localPosition, Quaternion.Euler(0f, knownDefaultNavigationGO.transform.localRotation.eulerAngles.y, 0f), knownDefaultNavigationGO.transform.localScale);

                // Expresses the camera's yaw-only pose in the platform's local frame, which is the
                // offset the camera has from the platform.
                Matrix4x4 defaultPortalOnlyBackLocallyMatrix = knownDefaultNavigationTransformMatrix.inverse * referenceObjectTransformMatrix;
                Matrix4x4 marixToApply = Matrix4x4.TRS(calculatedPos, calculatedRot, calculatedScale);

                // first go back to the original default: (local)
                marixToApply *= defaultPortalOnlyBackLocallyMatrix.inverse;
                // then apply it in the world space
                calculatedPos = marixToApply.GetPosition();
                calculatedRot = marixToApply.rotation;
                // The x component of the lossy scale is reused on every axis to keep the scale
                // uniform.
                calculatedScale = new Vector3(marixToApply.lossyScale.x, marixToApply.lossyScale.x, marixToApply.lossyScale.x);
            }


            await ApplyNavigationPose(calculatedPos, calculatedRot, calculatedScale);
        }

        /// <summary>
        /// Resets the platform to unit scale while keeping the viewer where the camera currently
        /// is. The method is async void, so callers cannot await the animated transition. Device
        /// types other than the five handled here leave the platform unchanged.
        /// </summary>
        public async void SnapTo1To1Scale()
        {
            IxsaRa.ViewingSetupModule.ViewingSetup vs = ViewingSetupManager.instance.GetViewingSetup();
            GameObject referenceObject = vs.GetCameraGO(0);

            GameObject knownDefaultNavigationGO = NavigationInitializer.instance.GetNavigationPlatform().gameObject;
            // Captured before any pose is applied, so the portal branch keeps the platform's
            // current world rotation.
            Matrix4x4 oldNavigationTransformMatrix = knownDefaultNavigationGO.transform.localToWorldMatrix;

            Matrix4x4 defaultPortalOnlyBackLocallyMatrix = Matrix4x4.identity;
            Matrix4x4 referenceObjectTransformMatrix = Matrix4x4.identity;
            if (vs.deviceType == ViewingSetup.DeviceType.Enclosure || vs.deviceType == ViewingSetup.DeviceType.CAVE)
            {
                // apply known pose to navigation platform
                Matrix4x4 referenceObjectLocalToWorld = referenceObject.transform.localToWorldMatrix;
                // Enclosure and CAVE setups place the platform exactly at the camera's full world
                // pose, including pitch and roll.
                await ApplyNavigationPose(referenceObjectLocalToWorld.GetPosition(), referenceObjectLocalToWorld.rotation, Vector3.one);
            }
            // if its a portal: Window, Tablet, Mobile
            else if (vs.deviceType == ViewingSetup.DeviceType.Window || vs.deviceType == ViewingSetup.DeviceType.Tablet || vs.deviceType == ViewingSetup.DeviceType.Mobile)
            {
                // check, if we are using the sample scene setup, that has a moved camera (moved away from 0,0,0 and rotated)

                referenceObjectTransformMatrix = Matrix4x4.TRS(referenceObject.transform.position, Quaternion.Euler(0f, referenceObject.transform.rotation.eulerAngles.y, 0f), referenceObject.transform.lossyScale);
                Matrix4x4 knownDefaultNavigationTransformMatrix = Matrix4x4.TRS(knownDefaultNavigationGO.transform.localPosition, Quaternion.Euler(0f, knownDefaultNavigationGO.transform.localRotation.eulerAngles.y, 0f), knownDefaultNavigationGO.transform.localScale);

                // Same camera-relative offset as in SnapToSceneCenter; here only its translation
                // is used.
                defaultPortalOnlyBackLocallyMatrix = knownDefaultNavigationTransformMatrix.inverse * referenceObjectTransformMatrix;

                // because we do not rotate with a portal, we can reset the position as well as the rotation
                Matrix4x4 marixToApply = Matrix4x4.Translate(defaultPortalOnlyBackLocallyMatrix.GetPosition());

                Matrix4x4 calculatedMatrix = referenceObjectTransformMatrix;

                // The camera's world position minus the offset rotated by the current platform
                // rotation puts the platform origin where it must be for the camera to stay in
                // place at scale 1, with rotation unchanged.
                await ApplyNavigationPose(calculatedMatrix.GetPosition() - oldNavigationTransformMatrix.rotation * marixToApply.GetPosition(), oldNavigationTransformMatrix.rotation, Vector3.one);
            }
        }

        /// <summary>
        /// Portal devices that report registration in tracking space are moved relative to the
        /// initial calibration. Every other case uses the platform's default reference mode. All
        /// calls complete when the animated transition's task completes.
        /// </summary>
        private async Task ApplyNavigationPose(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            NavigationPlatform navP = NavigationInitializer.instance.GetNavigationPlatform();
            ViewingSetup vs = ViewingSetupManager.instance.GetViewingSetup();
            if (vs.deviceType == ViewingSetup.DeviceType.Window || vs.deviceType == ViewingSetup.DeviceType.Tablet || vs.deviceType == ViewingSetup.DeviceType.Mobile)
            {
                if (vs.GetRegisteredInTrackingSpaceFlag() == true)
                {
                    await navP.ApplyNavigationPose(pos, rot, scale, NavigationPlatform.TransitionType.Animated, NavigationPlatform.ReferenceMode.InitialCalibration);
                }
                else
                {
                    await navP.ApplyNavigationPose(pos, rot, scale, NavigationPlatform.TransitionType.Animated);
                }
            }
            else
            {
                await navP.ApplyNavigationPose(pos, rot, scale, NavigationPlatform.TransitionType.Animated);
            }
        }

        /// <summary>
        /// Delegates entirely to the platform's reset; unlike the snap methods it computes no pose
        /// and returns immediately.
        /// </summary>
        public void SnapToHomePose()
        {
            NavigationPlatform navP = NavigationInitializer.instance.GetNavigationPlatform();
            navP.TriggerNavigationReset();
        }
    }
}
