/*
 * Uses AR image tracking to drive tracking-space registration. Each frame, Update shows the
 * tracked image's object while the reference image named unitylogowhiteonblack is tracked and
 * hides it otherwise. TryResetARTrackingSpace uses that image's pose as the registration point
 * through the base class's TrackingSpaceReset.
 */
using UnityEngine;
using UnityEngine.SpatialTracking;
using UnityEngine.XR;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace IxsaRa.ViewingSetupModule
{
    public class TrackingSpaceRegistrationMobile : TrackingSpaceRegistrationBaseClass
    {

        public ARTrackedImageManager arTrackedImageManager;

        private void Start()
        {
        }

        void Update()
        {
            UpdateTrackedImageCoordSysVisualization();
        }

        /// <summary>
        /// Acts on the first trackable whose reference image has that name and returns after it, so
        /// other trackables are left alone. SetActive is called only when the active state actually
        /// differs.
        /// </summary>
        void UpdateTrackedImageCoordSysVisualization()
        {
            if (arTrackedImageManager == null)
            {
                return;
            }

            foreach (var trackedImage in arTrackedImageManager.trackables)
            {
                if (trackedImage.referenceImage.name == "unitylogowhiteonblack")
                {
                    if (trackedImage.trackingState == TrackingState.Tracking)
                    {
                        if (!trackedImage.gameObject.activeSelf)
                        {
                            trackedImage.gameObject.SetActive(true);
                            return;
                        }
                    }
                    else
                    {
                        if (trackedImage.gameObject.activeSelf)
                        {
                            trackedImage.gameObject.SetActive(false);
                            return;
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing when the manager is missing or the image is not currently tracking. The
        /// image pose is expressed in the tracking offset's space and its inverse is applied, which
        /// places the image at the origin of the offset's parent. The platform target comes from
        /// ViewingSetupManager.instance, not from the viewingSetup field.
        /// </summary>
        public void TryResetARTrackingSpace()
        {
            if (arTrackedImageManager == null)
            {
                return;
            }

            Debug.Log(string.Format("There are {0} images being tracked.", arTrackedImageManager.trackables.count));

            foreach (var trackedImage in arTrackedImageManager.trackables)
            {
                if (trackedImage.referenceImage.name == "unitylogowhiteonblack")
                {
                    if (trackedImage.trackingState != TrackingState.Tracking)
                    {
                        break;
                    }

                    Matrix4x4 trackingOffsetMat = trackingSpaceOffsetGO.transform.worldToLocalMatrix * trackedImage.transform.localToWorldMatrix;
                    Matrix4x4 absTargetMat = ViewingSetupManager.instance.GetViewingSetup().GetNavigationPlatformGO().transform.localToWorldMatrix;
                    TrackingSpaceReset(trackingOffsetMat.inverse, absTargetMat);
                    
                    return;
                }
            }
        }


    }

}
