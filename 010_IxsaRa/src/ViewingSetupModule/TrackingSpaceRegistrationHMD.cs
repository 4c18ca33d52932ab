/*
 * Registers a headset's tracking space against a WorldLock world reference. Start hooks
 * tracking-origin changes, regained input focus and the head monitor's flip gesture, loads the
 * countdown, success and failure clips, and arms recentering once WorldLock has initialized. A
 * world reference update is applied to the tracking offset and platform only while
 * recenterRequiredFlag is armed and the pose has moved past the thresholds; the flag is then
 * cleared. The flip gesture starts a timed countdown that averages the head pose and turns it into
 * a gravity-aligned world reference plus an anchor. The public methods build the same result from
 * a given matrix or from the camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.XR;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.OpenXR;
using IxsaRa.Navigation;
using WorldLock;

namespace IxsaRa.ViewingSetupModule
{
    public class TrackingSpaceRegistrationHMD : TrackingSpaceRegistrationBaseClass
    {

        public string audioClipPathResetCountdown = "Navigation/Sounds/initialization";
        public string audioClipPathResetSuccess = "Navigation/Sounds/success";
        public string audioClipPathResetFailure = "Navigation/Sounds/fail";

        public HMDTrackingSlotMonitor hmdTrackingSlotMonitorHead;
        public AudioSource audioSource;

        private AudioClip audioClipResetCountdown;
        private AudioClip audioClipResetSuccess;
        private AudioClip audioClipResetFailure;

        /// <summary>
        /// Kept so that a new request can stop a countdown that is still running before starting
        /// another.
        /// </summary>
        private IEnumerator trackingSpaceResetCountdownCoroutine = null;


        /// <summary>
        /// Last pose applied by OnNextWorldReferenceUpdatedEvent; new poses are measured against
        /// it.
        /// </summary>
        private Pose worldRefPose;
        /// <summary>
        /// Armed by WorldLock initialization, tracking-origin changes, regained input focus and a
        /// newly created world reference. Cleared once an update is applied.
        /// </summary>
        private bool recenterRequiredFlag = false;
        /// <summary>
        /// When set, the next applied reference also raises
        /// registeredInTrackingSpaceFlagChangedEvent once, and then the flag is cleared.
        /// </summary>
        private bool publishWorlReferenceUpdatedFlag = false;
        /// <summary>
        /// Unity calls OnEnable before Start. Without this flag, the first enable would subscribe
        /// the handlers and Start would subscribe them a second time.
        /// </summary>
        private bool startCompleted = false;

        [Tooltip("Optional.  Drag the HMDBasePoseManipulator here for Vision Pro")]
        public HMDBasePoseManipulator hmdBasePoseManipulator;


        void Start()
        {
            if (viewingSetup.deviceType == ViewingSetup.DeviceType.QUEST)
            {
                OpenXRSettings.SetAllowRecentering(true, 1.5f);
            }

            // watch out for tracking origin changes
            var inputs = new List<XRInputSubsystem>();
            // Every XR input subsystem found at this point gets the origin handler. Subsystems
            // created later are not hooked here.
            SubsystemManager.GetSubsystems(inputs);


            foreach (var input in inputs)
            {
                input.trackingOriginUpdated += OnTrackingOriginUpdatedEvent;
            }

            OVRManager.InputFocusAcquired += OnInputFocusAcquiredEvent;

            // hook in WorldLock world reference updates
            WorldLockCoordinator.Instance.OnWorldReferenceUpdated += OnNextWorldReferenceUpdatedEvent;

            if (hmdTrackingSlotMonitorHead != null)
            {
                hmdTrackingSlotMonitorHead.flipGestureEvent.AddListener(StartCreateAnchorAndWorldReferenceProcedure);
            }

            audioClipResetCountdown = Resources.Load<AudioClip>(audioClipPathResetCountdown);
            audioClipResetSuccess = Resources.Load<AudioClip>(audioClipPathResetSuccess);
            audioClipResetFailure = Resources.Load<AudioClip>(audioClipPathResetFailure);

            // Not awaited: Start carries on and marks itself completed while the wait may still be
            // pending.
            WaitForWorldLockInitialization();
            startCompleted = true;
        }

        void OnEnable()
        {
            // The first subscription happens in Start; this restores them after a disable.
            if (!startCompleted)
            {
                return;
            }

            WorldLockCoordinator.Instance.OnWorldReferenceUpdated += OnNextWorldReferenceUpdatedEvent;

            var inputs = new List<XRInputSubsystem>();
            SubsystemManager.GetSubsystems(inputs);

            foreach (var input in inputs)
            {
                input.trackingOriginUpdated += OnTrackingOriginUpdatedEvent;
            }

            OVRManager.InputFocusAcquired += OnInputFocusAcquiredEvent;
        }

        void OnDisable()
        {
            WorldLockCoordinator.Instance.OnWorldReferenceUpdated -= OnNextWorldReferenceUpdatedEvent;

            var inputs = new List<XRInputSubsystem>();
            SubsystemManager.GetSubsystems(inputs);

            foreach (var input in inputs)
            {
                input.trackingOriginUpdated -= OnTrackingOriginUpdatedEvent;
            }

            OVRManager.InputFocusAcquired -= OnInputFocusAcquiredEvent;
        }



        /// <summary>
        /// async void, so callers cannot await it. Once WorldLock reports initialized, it arms both
        /// the recenter flag and the publish flag.
        /// </summary>
        async void WaitForWorldLockInitialization()
        {
            if (!WorldLockCoordinator.Instance.IsInitialized)
            {
                await WorldLockCoordinator.Instance.WaitForInitializationAsync();
            }

            recenterRequiredFlag = true;
            publishWorlReferenceUpdatedFlag = true;

        }

        /// <summary>
        /// With thresholds of 3 cm and 3 degrees, a pose 2 cm and 1 degree away from worldRefPose
        /// is ignored and the flag stays armed. A pose 5 cm away is applied, clears the flag and
        /// becomes the new worldRefPose.
        /// </summary>
        void OnNextWorldReferenceUpdatedEvent(Pose pose)
        {
            if (recenterRequiredFlag)
            {
                float thresholdPosition = 0.03f;    // tracking forced change if world reference is moved by more than 3cm
                float thresholdRotation = 3f;    // tracking forced change if world reference is rotated by more than 3 degrees

                if (Vector3.Distance(worldRefPose.position, pose.position) > thresholdPosition || Quaternion.Angle(worldRefPose.rotation, pose.rotation) > thresholdRotation)
                {
                    ApplyWorldReferenceAsPlatformCenter(pose);

                    recenterRequiredFlag = false;

                    worldRefPose = pose;
                }
            }
        }

        /// <summary>
        /// trackingOffsetMat is the reference pose expressed in the tracking offset's own space,
        /// rebuilt from position and rotation to drop scale. Passing its inverse as the offset's
        /// local pose places that pose at the origin of the offset's parent. The platform's world
        /// matrix is handed to TrackingSpaceReset as its target.
        /// </summary>
        void ApplyWorldReferenceAsPlatformCenter(Pose worldRef)
        {

            // world reference pose relative to the tracking space offset
            Matrix4x4 trackingOffsetMat = trackingSpaceOffsetGO.transform.worldToLocalMatrix * Matrix4x4.TRS(worldRef.position, worldRef.rotation, Vector3.one);
            trackingOffsetMat = Matrix4x4.TRS(trackingOffsetMat.GetPosition(), trackingOffsetMat.rotation, Vector3.one);



            // pose of Navigation platform in world coords;
            Matrix4x4 absTargetMat = NavigationInitializer.instance.GetNavigationPlatform().transform.localToWorldMatrix; // global xform
            TrackingSpaceReset(trackingOffsetMat.inverse, absTargetMat);

            if (publishWorlReferenceUpdatedFlag)
            {
                viewingSetup.registeredInTrackingSpaceFlagChangedEvent.Invoke(true);
                publishWorlReferenceUpdatedFlag = false;
            }
        }


        /// <summary>
        /// Any tracking origin change re-arms recentering, so the next world reference update that
        /// passes the thresholds realigns the space.
        /// </summary>
        void OnTrackingOriginUpdatedEvent(XRInputSubsystem xrInput)
        {
            recenterRequiredFlag = true;
        }



        void OnInputFocusAcquiredEvent()
        {
            recenterRequiredFlag = true;
        }

        /// <summary>
        /// The first beep plays at once. Any countdown still running is stopped before a new one
        /// starts, so only one countdown at a time reaches the pose capture.
        /// </summary>
        public void StartCreateAnchorAndWorldReferenceProcedure()
        {
            if (audioSource != null)
            {
                audioSource.pitch = 1;
                audioSource.PlayOneShot(audioClipResetCountdown);
            }

            if (trackingSpaceResetCountdownCoroutine != null)
            {
                StopCoroutine(trackingSpaceResetCountdownCoroutine);
            }

            trackingSpaceResetCountdownCoroutine = TrackingSpaceResetCountdownCoroutine(6); // timeout is in sec
            StartCoroutine(trackingSpaceResetCountdownCoroutine);
        }

        /// <summary>
        /// Adds up frame time and beeps as it crosses 1, 2 and 3 seconds at normal pitch and 4
        /// seconds at double pitch, then ends at the timeout (6 from the caller). The branches test
        /// for crossings within one frame: a frame going from 0.9 to 2.1 beeps once, and a frame
        /// that crosses both 3 and 4 takes the first branch and skips the high beep.
        /// </summary>
        IEnumerator TrackingSpaceResetCountdownCoroutine(float timeout)
        {
            var _timer = 0f;

            while (true)
            {
                var last = _timer;
                _timer += Time.deltaTime;
                if (last < 1f && _timer >= 1f || last < 2f && _timer >= 2f || last < 3f && _timer >= 3f)
                {
                    if (audioSource != null)
                    {
                        audioSource.pitch = 1;
                        audioSource.PlayOneShot(audioClipResetCountdown);
                    }

                }
                else if (last < 4f && _timer >= 4f)
                {
                    if (audioSource != null)
                    {
                        audioSource.pitch = 2;
                        audioSource.PlayOneShot(audioClipResetCountdown);
                    }
                }


                if (_timer >= timeout)
                {
                    break;
                }
                yield return null;

            }

            // buffer movement
            Vector3? position = null;
            Quaternion? rotation = null;

            // Without a known activity type both values stay null, and the failure branch below
            // runs.
            if(hmdTrackingSlotMonitorHead.activityType != HMDTrackingSlotMonitor.ActivityType.Unknown)
            {
                position = hmdTrackingSlotMonitorHead.GetAveragePosition(2);
                rotation = hmdTrackingSlotMonitorHead.GetAverageRotation(2);
            }

          

            if (position.HasValue && rotation.HasValue)
            {
                Matrix4x4 anchorMatrix = Matrix4x4.TRS(position.Value, rotation.Value, Vector3.one);

                CreateAnchorAndWorldReference(anchorMatrix);
            }
            else
            {
                Debug.Log("Averaged HMD Pose not valid: " + position + " | " + rotation);

                // A failed capture clears the registered flag and plays the failure sound without
                // touching any anchors.
                viewingSetup.SetRegisteredInTrackingSpaceFlag(false);

                if (audioSource != null)
                {
                    audioSource.PlayOneShot(audioClipResetFailure);
                }

            }
        }

        /// <summary>
        /// async void, so it returns to its caller at the first await. All anchors are deleted
        /// before anything new is set.
        /// </summary>
        async void CreateAnchorAndWorldReference(Matrix4x4 localAnchorMat)
        {
            var _coordinator = WorldLockCoordinator.Instance ?? FindFirstObjectByType<WorldLockCoordinator>();
            Debug.Log("[WorldLock] DeleteAllAnchors");
            await _coordinator.DeleteAllAnchorsAsync();

            // gravity aligned pose in tracking space:
            // rotation only around the y axis, position with y = 0
            Matrix4x4 gravAlignedMat = Matrix4x4.TRS(new Vector3(localAnchorMat.GetPosition().x, 0, localAnchorMat.GetPosition().z), Quaternion.Euler(0, localAnchorMat.rotation.eulerAngles.y, 0), Vector3.one);

            // Example: an anchor at (1, 1.6, 2) with pitch 10 and yaw 90 becomes (1, 0, 2) with
            // yaw 90 only, and is then carried from tracking space into world space by the
            // offset's matrix.
            Matrix4x4 trackingSpaceAnchorWorldMat = trackingSpaceOffsetGO.transform.localToWorldMatrix * gravAlignedMat; // matrix in global WorldLock / Unity coord system

            _coordinator.SetWorldReference(trackingSpaceAnchorWorldMat.GetPosition(), trackingSpaceAnchorWorldMat.rotation);

            // worldRefPose is reset to a default Pose and both flags are armed. The next world
            // reference update is then measured against that default rather than the old
            // reference, and the registration event fires again.
            worldRefPose = new Pose();
            recenterRequiredFlag = true;
            publishWorlReferenceUpdatedFlag = true;

            // Create an anchor where the camera was, in the direction it was facing.
            Matrix4x4 trackingSpaceAnchorMat = trackingSpaceOffsetGO.transform.localToWorldMatrix * localAnchorMat; // global xform
            // The anchor uses the full captured pose, tilt and height included, not the
            // gravity-aligned pose used for the reference.
            AnchorRecord anchor = await _coordinator.CreateAnchorAsync(trackingSpaceAnchorMat.GetPosition(), trackingSpaceAnchorMat.rotation, "cam");

            if (anchor != null)
            {
                Debug.Log("[WorldLock] Created anchor " + anchor.userLabel);
            }
            else
            {
                Debug.Log("[WorldLock] Anchor creation failed.");

            }

            // The success sound plays whether or not the anchor was created.
            if (audioSource != null)
            {
                audioSource.PlayOneShot(audioClipResetSuccess);
            }
        }



        /// <summary>
        /// mat is a pose in the tracking offset's space. The offset and platform are updated first,
        /// then the anchors are rebuilt. Only then is the world reference set from the offset's
        /// localToWorldMatrix, which by that point reflects the pose TrackingSpaceReset just wrote.
        /// </summary>
        public async void ApplyAndSaveLocalAnchorMatrix(Matrix4x4 mat)
        {

            // in global abs space   -- "WorldLock local"
            TrackingSpaceReset(mat.inverse, trackingSpaceOffsetGO.transform.localToWorldMatrix * mat);

            await ResetAnchorsAndCreateDefault();

            var _coordinator = WorldLockCoordinator.Instance ?? FindFirstObjectByType<WorldLockCoordinator>();
            if (_coordinator != null)
            {

                //update world reference
                Debug.LogWarning("[WorldLock] Update WorldReference: " + mat);

                GameObject navPlaformGO = viewingSetup.GetNavigationPlatformGO();

                var worldMat =trackingSpaceOffsetGO.transform.localToWorldMatrix * mat;

                var _position = worldMat.GetPosition();
                var _rotation = worldMat.rotation;

                _coordinator.SetWorldReference(_position, _rotation);

                if (audioSource != null)
                {
                    audioSource.PlayOneShot(audioClipResetSuccess);
                }
            }
        }


        /// <summary>
        /// Deletes every anchor, then creates one labeled cam at the main camera's position, but
        /// only when both the camera and the coordinator exist. LookRotation with world up keeps
        /// the camera's forward direction while removing its roll.
        /// </summary>
        async Task ResetAnchorsAndCreateDefault()
        {
            Debug.Log("[WorldLock] DeleteAllAnchors");



            var _coordinator = WorldLockCoordinator.Instance ?? FindFirstObjectByType<WorldLockCoordinator>();
            await _coordinator.DeleteAllAnchorsAsync();


            // Track anchor where the camera was, in the direction it was facing.
            //Get the transform for the main camera
            Camera cam = Camera.main;

            if (cam == null || _coordinator == null)
            {
                Debug.LogError("[WorldLock] No coordinator or camera found.");
                return;
            }
            // Get the position vector from the camera
            Vector3 position = cam.transform.position;

            // Get the rotation quaternion from the camera
            Quaternion rotation = Quaternion.LookRotation(cam.transform.forward, Vector3.up);

            string userLabel = "cam";

            // Call CreateAnchorAsync to create a worldlock anchor
            AnchorRecord anchor = await _coordinator.CreateAnchorAsync(position, rotation, userLabel);

            if (anchor != null)
            {
                Debug.Log("[WorldLock] Created anchor " + anchor.userLabel);
            }
            else
            {
                Debug.Log("[WorldLock] Anchor creation failed.");
            }

        }



        /// <summary>
        /// Expresses the world matrix in the camera's local space, then applies the camera's local
        /// translation and rotation. This gives the pose in the space of the camera's parent, with
        /// camera scale left out, which is what CreateAnchorAndWorldReference takes.
        /// </summary>
        public void CreateAnchorAndWorldReferenceFromWorldMatrix(Matrix4x4 mat)
        {
            var matCamera = viewingSetup.GetCameraGO(0).transform.worldToLocalMatrix * mat;
            matCamera = Matrix4x4.Translate(viewingSetup.GetCameraGO(0).transform.localPosition) * Matrix4x4.Rotate(viewingSetup.GetCameraGO(0).transform.localRotation) * matCamera;

            CreateAnchorAndWorldReference(matCamera);

        }
        /// <summary>
        /// Passing the camera's own world matrix yields the camera's local position and rotation as
        /// the anchor pose.
        /// </summary>
        public void CreateAnchorAndWorldReferenceFromCamera()
        {
            CreateAnchorAndWorldReferenceFromWorldMatrix(viewingSetup.GetCameraGO(0).transform.localToWorldMatrix);
            
        }

    }

}
