/*
 * Declares the contract for an avatar implementation. It has setters for the platform, the
 * tracking-space offset, and the head and controller poses, plus hand-tracking input, appearance,
 * name and asset path. It also registers listeners for avatar changes, geometry destruction and
 * hand-tracking state changes. Each pose is set as a separate position call and rotation call.
 */
using UnityEngine;
using UnityEngine.XR.Hands;

namespace IxsaRa.People
{
    public interface IAvatarControl
    {
        public AvatarBodyPart[] GetBodyParts();

        public void SetPlatformPosition(Vector3 position);

        public void SetPlatformRotation(Quaternion rotation);

        /// <summary>
        /// Platform scale has both a setter and a getter and is set independently of SetScale.
        /// </summary>
        public void SetPlatformScale(float scale);

        public float GetPlatformScale();

        public void SetTrackingSpaceOffsetPosition(Vector3 position);

        public void SetTrackingSpaceOffsetRotation(Quaternion rotation);

        public void SetScale(float scale);

        public void SetHeadPosition(Vector3 position);

        public void SetHeadRotation(Quaternion rotation);

        public void SetLeftControllerPosition(Vector3 position);

        public void SetLeftControllerRotation(Quaternion rotation);

        public void SetRightControllerPosition(Vector3 position);

        public void SetRightControllerRotation(Quaternion rotation);

        public void SetRightHandTrackingEvents(XRHandTrackingEvents events);

        public void SetLeftHandTrackingEvents(XRHandTrackingEvents events);

        /// <summary>
        /// The state is given as a byte here, while GetHandTrackingState reports a bool.
        /// </summary>
        public void SetHandTrackingState(byte state);

        public void SetUserPresenceState(bool present);

        public void Initialize(bool isLocal);

        public void SetColor(Color color);

        public void SetTransparency(float transparancy);

        public void SetUserName(string name);

        public void SetAssetPath(string path);

        public void AddAvatarChangedListener(UnityEngine.Events.UnityAction listener);

        public void RemoveAvatarChangedListener(UnityEngine.Events.UnityAction listener);

        public void AddAvatarGeometryDestroyListener(UnityEngine.Events.UnityAction listener);

        public void RemoveAvatarGeometryDestroyListener(UnityEngine.Events.UnityAction listener);

        /// <summary>
        /// Listeners receive a bool, the same kind of value GetHandTrackingState returns.
        /// </summary>
        public void AddHandTrackingStateChangedListener(UnityEngine.Events.UnityAction<bool> listener);

        public void RemoveHandTrackingStateChangedListener(UnityEngine.Events.UnityAction<bool> listener);
        public bool GetHandTrackingState();
        public GameObject GetHeadGO();
        public GameObject GetHeadwearSlotGO();
        public GameObject GetFullBodyGO();
    }
}
