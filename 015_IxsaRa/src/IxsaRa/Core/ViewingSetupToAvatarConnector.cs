/*
 * Copies the local user's viewing-setup poses and tracking flags onto an avatar component on the
 * same GameObject. Awake caches the avatar, Start resolves the navigation platform, head camera
 * and, on some device types, a tracking-space offset, and LateUpdate sends their poses to the
 * avatar every frame after other updates. LinkHandsAndBody is public and is not called within this
 * class, so hand events, controller transforms and Quest3 body tracking stay unset until a caller
 * invokes it. One byte bitmask of hand and controller tracking flags is shared by all tracking
 * callbacks and is sent whole to the avatar whenever any flag changes.
 */
using UnityEngine;

using IxsaRa.ViewingSetupModule;
using IxsaRa.People;
using UnityEngine.XR.Hands;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.InputSystem.XR;

namespace IxsaRa.Core {
public class ViewingSetupToAvatarConnector : MonoBehaviour
{

    /// <summary>
    /// Fetched from this GameObject in Awake and used without null checks in LateUpdate and
    /// LinkHandsAndBody, so the GameObject must carry an IAvatarControl.
    /// </summary>
    private IAvatarControl avatar;

    /// <summary>
    /// Any of these may stay null, and LateUpdate skips whatever is null; the controller transforms
    /// are only set by LinkHandsAndBody.
    /// </summary>
    private Transform platformTransform;
    private Transform trackingSpaceOffsetTransform;
    private Transform cameraTransform;
    private Transform rightControllerTransform;
    private Transform leftControllerTransform;

    // Tracking state of peripheral: right hand (1), left hand (2), right controller (4), left controller (8)
    private byte handTrackingState;
  
    /// <summary>
    /// Awake runs before Start and LateUpdate, so the avatar is cached before any pose is sent.
    /// </summary>
    void Awake() {
        avatar = GetComponent<IAvatarControl>();
    }

    // Start is called before the first frame update
    void Start()
    {
        // Navigation platform

        var navPlatformGO = UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO();
        // The null-conditional turns a missing platform object into a null transform; returning
        // early then also leaves the camera and offset unset, so LateUpdate sends no head pose.
        platformTransform = navPlatformGO?.transform;
        if (platformTransform == null) {
            Debug.LogError("Navigation Platform GameObject not found.");
            return;
        }

        ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();

        // Camera 0 is the default head source; OculusQuest overrides it with the setup's head
        // object.
        cameraTransform = viewingSetup.GetCameraGO(/* first camera */ 0)?.transform;
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.OculusQuest) {
            cameraTransform = viewingSetup.headGO.transform;
        }

        // Fixed transform custom avatar parent (since XROrigin with TrackingSpaceOffset seems to always be overwritten by OVR)
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.MetaQuest3 || viewingSetup.deviceType == ViewingSetup.DeviceType.SteamVRHMD || viewingSetup.deviceType == ViewingSetup.DeviceType.SteamVROpenXR) {
            // Transform.Find searches by name among the viewing setup's children and yields null
            // if there is none, which LateUpdate tolerates.
            trackingSpaceOffsetTransform = viewingSetup.transform.Find("TrackingSpaceOffset");
        }
    }

    void LateUpdate() {

        // Only local values are sent, and the x component of the scale stands in as a single scale
        // factor.
        if (platformTransform != null) {
            avatar.SetPlatformPosition(platformTransform.localPosition);
            avatar.SetPlatformRotation(platformTransform.localRotation);
            avatar.SetPlatformScale(platformTransform.localScale.x);
        }

        if (trackingSpaceOffsetTransform != null) {
            avatar.SetTrackingSpaceOffsetPosition(trackingSpaceOffsetTransform.localPosition);
            avatar.SetTrackingSpaceOffsetRotation(trackingSpaceOffsetTransform.localRotation);
        }

        ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();

        // For FleetingImmersive the head pose is re-expressed in platform space: camera
        // local-to-world followed by platform world-to-local. Example: with an unrotated,
        // unit-scale platform at world (10,0,0) and the camera at world (11,1.6,0), the head
        // position sent is (1,1.6,0).
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.FleetingImmersive) //FleetingImmersive
        {
            if (cameraTransform != null && platformTransform != null)
            {
                Matrix4x4 deviceToPlatformMatrix = (
                        platformTransform.worldToLocalMatrix *
                        cameraTransform.localToWorldMatrix
                    );

                avatar.SetHeadPosition(deviceToPlatformMatrix.GetPosition());
                avatar.SetHeadRotation(deviceToPlatformMatrix.rotation);
            }
        }
        else {

            // All other device types send the camera's local pose as it stands.
            if (cameraTransform != null) {
                avatar.SetHeadPosition(cameraTransform.localPosition);
                avatar.SetHeadRotation(cameraTransform.localRotation);
            }   
        }
      

        if (leftControllerTransform != null) {
            avatar.SetLeftControllerPosition(leftControllerTransform.localPosition);
            avatar.SetLeftControllerRotation(leftControllerTransform.localRotation);
        }

        if (rightControllerTransform != null) {
            avatar.SetRightControllerPosition(rightControllerTransform.localPosition);
            avatar.SetRightControllerRotation(rightControllerTransform.localRotation);
        }

        // For Quest3, check tracking state of controllers manually
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.MetaQuest3) {
            SetTrackingState(4, OVRInput.IsControllerConnected(OVRInput.Controller.RTouch));
            SetTrackingState(8, OVRInput.IsControllerConnected(OVRInput.Controller.LTouch));
        }
    }


    private List<XRHandTrackingEvents> trackedHands = new List<XRHandTrackingEvents>();
    
    /// <summary>
    /// Wires the avatar to hand-tracking events, controller transforms and, on Quest3, full-body
    /// tracking components. It depends on the device type and reads the current tracking values, so
    /// the bitmask is right before any event fires.
    /// </summary>
    public void LinkHandsAndBody()
    {

        ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();



        // Hand tracking (body for Quest3 uses hand tracking events as well)
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.MetaQuest3 || viewingSetup.deviceType == ViewingSetup.DeviceType.SteamVRHMD || viewingSetup.deviceType == ViewingSetup.DeviceType.SteamVROpenXR) {

            // Only active child components are returned. Components whose handedness is neither
            // right nor left are skipped but still logged.
            var handTrackingEvents = viewingSetup.GetComponentsInChildren<XRHandTrackingEvents>();
            foreach (var handEvents in handTrackingEvents) {

                if (handEvents.handedness == Handedness.Right) {
                    avatar.SetRightHandTrackingEvents(handEvents);
                    handEvents.bindableHandIsTracked.SubscribeAndUpdate(OnRightHandTrackingChanged);

                    // Call once to handle already active hands
                    OnRightHandTrackingChanged(handEvents.handIsTracked);
                } 
                else if (handEvents.handedness == Handedness.Left) {
                    avatar.SetLeftHandTrackingEvents(handEvents);
                    handEvents.bindableHandIsTracked.SubscribeAndUpdate(OnLeftHandTrackingChanged);

                    // Call once to handle already active hands
                    OnLeftHandTrackingChanged(handEvents.handIsTracked);
                }
                Debug.Log("Hand tracking events assigned.");
            }
        }

        // SteamVR
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.MetaQuest3 ||  viewingSetup.deviceType == ViewingSetup.DeviceType.SteamVROpenXR) {
            // The controller origin index sets the side: 0 is right and 1 is left.
            rightControllerTransform = viewingSetup.GetControllerOrigin(/* right controller */ 0)?.transform;
            leftControllerTransform = viewingSetup.GetControllerOrigin(/* left controller */ 1)?.transform;
        }



        // SteamVR OpenXR controllers (no use of OVRInput)
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.SteamVROpenXR) {

            // Right
            if (rightControllerTransform) {
                // The driver's tracking-state action reports an int, and any value above zero
                // counts as tracked.
                TrackedPoseDriver driver = rightControllerTransform.GetComponent<TrackedPoseDriver>();
                if (driver != null) {
                    var action = driver.trackingStateInput.action;
                    // Returning here ends the whole method, so a right controller without an
                    // action also leaves the left controller unwired.
                    if (action == null) return;
                    action.performed += OnRightControllerTrackingStatePerformed;
                    action.canceled += OnRightControllerTrackingStateCanceled;
                    // The current value is read once, because the handlers only fire on later
                    // changes.
                    SetTrackingState(4, action.ReadValue<int>() > 0);
                }
            }

            // Left
            if (leftControllerTransform) {
                TrackedPoseDriver driver = leftControllerTransform.GetComponent<TrackedPoseDriver>();
                if (driver != null) {
                    var action = driver.trackingStateInput.action;
                    if (action == null) return;
                    action.performed += OnLeftControllerTrackingStatePerformed;
                    action.canceled += OnLeftControllerTrackingStateCanceled;
                    SetTrackingState(8, action.ReadValue<int>() > 0);
                }
            }
        }
        


        // Quest3
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.MetaQuest3) {

            // Body Tracking
            GameObject fullBodyGO = avatar.GetFullBodyGO();
            if (fullBodyGO) {
                // Both components are added at runtime to the avatar's full-body object, and each
                // call adds another pair.
                OVRBody body = fullBodyGO.AddComponent<OVRBody>();
                OVRUnityHumanoidSkeletonRetargeter bodySkeletonRenderer = fullBodyGO.AddComponent<OVRUnityHumanoidSkeletonRetargeter>();

                // If reflection finds no such private field, the null-conditional skips the
                // assignment without any error.
                typeof(OVRUnityHumanoidSkeletonRetargeter).GetField("_skeletonType", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(bodySkeletonRenderer, OVRSkeleton.SkeletonType.FullBody); // workaround since property has only getter

                // For retargeter to work correctly, the body provided needs to be changed to full body (the one with "FB" prefix)
                typeof(OVRBody).GetField("_providedSkeletonType", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(body, OVRPlugin.BodyJointSet.FullBody); // workaround since property has only getter

                // Tracking is restarted so the newly added body components take effect.
                AvatarManager.instance.RestartTracking();
                Debug.Log("Manual RestartTracking triggered after changing avatar.");
            }
        }
    }

    /// <summary>
    /// Sets or clears one flag and sends the full mask. Example: with state 0b0101 (right hand and
    /// right controller), SetTrackingState(4, false) gives 0b0101 &amp; ~0b0100 = 0b0001.
    /// </summary>
    private void SetTrackingState(byte tracking, bool tracked) {
        if (tracked)
            handTrackingState |= tracking;
        else
            handTrackingState &= (byte)~tracking;

        avatar.SetHandTrackingState(handTrackingState);
    }

    /// <summary>
    /// performed reads the reported int and sets bit 4 when it is above zero.
    /// </summary>
    private void OnRightControllerTrackingStatePerformed(InputAction.CallbackContext context) {
        var value = context.ReadValue<int>();
        bool tracked = value > 0;
        SetTrackingState(4, tracked);
    }
    /// <summary>
    /// A canceled action clears the right controller bit unconditionally.
    /// </summary>
    private void OnRightControllerTrackingStateCanceled(InputAction.CallbackContext context) {
        SetTrackingState(4, false);
    }
    /// <summary>
    /// Mirrors the right-controller handler on bit 8.
    /// </summary>
    private void OnLeftControllerTrackingStatePerformed(InputAction.CallbackContext context) {
        var value = context.ReadValue<int>();
        bool tracked = value > 0;
        SetTrackingState(8, tracked);
    }
    private void OnLeftControllerTrackingStateCanceled(InputAction.CallbackContext context) {
        SetTrackingState(8, false);
    }

    /// <summary>
    /// Hand callbacks use the low bits: 1 for the right hand and 2 for the left.
    /// </summary>
    private void OnRightHandTrackingChanged(bool tracked) {
        SetTrackingState(1, tracked);
    }

    private void OnLeftHandTrackingChanged(bool tracked) {
        SetTrackingState(2, tracked);
    }

}
}
