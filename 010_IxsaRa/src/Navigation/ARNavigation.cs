/*
 * Toggles a camera-driven AR mode on a navigation object. Start finds the AR session, camera
 * manager, camera background and tracked pose driver among the children, then switches them off.
 * Enable turns them back on, or off again. Switching off moves the camera's current tracked pose
 * onto this object's transform and zeroes the XR origin, so the view keeps its place once tracking
 * stops.
 */
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.Management;
using UnityEngine.SpatialTracking;


namespace IxsaRa.Navigation
{
    /// <summary>
    /// Switches the camera based AR mode on and off.
    /// </summary>
	public class ARNavigation : MonoBehaviour
	{
        #region PRIVATE_MEMBERS
        private ARSession arSession;
        private ARCameraManager arCameraManager;
        private ARCameraBackground arCameraBackground;
        private TrackedPoseDriver trackedPoseDriver;
        #endregion

        #region UNITY_INSPECTOR
        public GameObject mainCameraGO;
        public GameObject xrOrigin;
        public GameObject camOffset;
        #endregion

        #region UNITY_MONO_BEHAVIOUR
        private void Start()
        {
            // Returning here leaves every AR reference unset, so Enable must not be called in that
            // case.
            if (this.mainCameraGO == null || this.camOffset == null)
            {
                return;
            }

            // AR components need a running XR loader, so it is initialized synchronously unless it
            // has already completed.
            if (!XRGeneralSettings.Instance.Manager.isInitializationComplete)
            {
                XRGeneralSettings.Instance.Manager.InitializeLoaderSync();
            }


            this.arSession          = gameObject.GetComponentInChildren<ARSession>();
            this.arCameraManager    = gameObject.GetComponentInChildren<ARCameraManager>();
            this.arCameraBackground = gameObject.GetComponentInChildren<ARCameraBackground>();
            this.trackedPoseDriver  = gameObject.GetComponentInChildren<TrackedPoseDriver>();

            // The inspector values are replaced by the camera's parent and grandparent, so the
            // hierarchy must be XR origin, then camera offset, then camera.
            this.camOffset = this.mainCameraGO.transform.parent.gameObject;
            this.xrOrigin = this.camOffset.transform.parent.gameObject;

            // AR starts switched off, which also moves the current camera pose onto this object.
            Enable(false);
        }
        #endregion

        #region PUBLIC_METHODS
        public void Enable(bool flag)
        {
            if (flag)
            {
                this.arCameraManager.enabled = true;
                this.arCameraBackground.enabled = true;
                this.trackedPoseDriver.enabled = true;
                this.arSession.enabled = true;

                // Only a session that is already Ready is reset, so tracking restarts when AR is
                // enabled again.
                if (ARSession.state == ARSessionState.Ready)
                {
                    this.arSession.Reset();
                }
            }
            else
            {
                // The camera's world matrix shifted by the negated camera offset position in the
                // camera's own frame. It must be read before the XR origin is reset below, because
                // the camera sits under the origin and would move with it.
                var trans = this.mainCameraGO.transform.localToWorldMatrix * Matrix4x4.Translate(this.camOffset.transform.localPosition * -1);

                transform.localPosition = trans.GetPosition();
                transform.localRotation = trans.rotation;

                //reset xr origin
                this.xrOrigin.transform.localPosition = Vector3.zero;
                this.xrOrigin.transform.localRotation = Quaternion.identity;

                this.arCameraManager.enabled = false;
                this.arCameraBackground.enabled = false;
                this.trackedPoseDriver.enabled = false;
                this.arSession.enabled = false;
            }
        }
        #endregion
    }
}
