/*
 * Places this networked object at the pose of the local user's main tracker, shifted by two fixed
 * offsets, and only on the client that owns it. Start finds the tracker registration on the local
 * user's viewing setup and makes this object follow armControl's ownership: whenever armControl
 * becomes owned locally, this object takes ownership too. Each frame, Update writes the composed
 * pose into the local position, rotation and scale.
 */
using UnityEngine;

namespace vBELTARIA
{
    public class BELTARIARemoteTrackingConnector : TelneMex.NetworkObject
    {
        TrackersSpaceRegisteration trackerControl;

        public TelneMex.NetworkObject armControl;

        protected override void Start()
        {
            base.Start();
            trackerControl = IxsaRa.Core.UserManager.instance.GetLocalUser().GetViewingSetup().gameObject.GetComponent<TrackersSpaceRegisteration>();
            // Called once here so that ownership armControl already holds before the listener is
            // added is also picked up.
            OnOwnershipChangeEvent();
            armControl.ownershipChange.AddListener(OnOwnershipChangeEvent);
        }

        private void Update()
        {
            UpdateRSRemoteVisualization();
        }

        void UpdateRSRemoteVisualization()
        {
            if (trackerControl == null)
            {
                return;
            }
            // Only the owner writes the pose, so clients do not fight over the transform.
            if (!IsOwnedByMe())
            {
                return;
            }
            // A null result means no tracker pose is available this frame, and the transform keeps
            // its last value.
            Matrix4x4? mainTransform = trackerControl.GetMainTrackerWorldTransform();
            if (mainTransform != null)
            {
                Matrix4x4 matrix = (Matrix4x4)mainTransform;
                Matrix4x4 trackerToBELTARIARemote = Matrix4x4.Translate(new Vector3(-0.10042375f, 0.033550143f, 0.05530706f)) * Matrix4x4.Rotate(Quaternion.Euler(280.7356f, 95.40968f, 177.39949f));
                Matrix4x4 beltariaToRsUnityModel = Matrix4x4.Translate(new Vector3(0.02f, 0.05f, -0.09f)) * Matrix4x4.Rotate(Quaternion.Euler(0, 180, 0));
                // The tracker's world matrix is multiplied on the right by the tracker-to-remote
                // offset and then by the remote-to-model offset; matrix products do not commute,
                // so this order must stay.
                matrix *= trackerToBELTARIARemote * beltariaToRsUnityModel;
                this.transform.localPosition = matrix.GetPosition();
                this.transform.localRotation = matrix.rotation;
                this.transform.localScale = matrix.lossyScale;
            }
        }

        private void OnOwnershipChangeEvent()
        {
            if (armControl.IsOwnedByMe())
            {
                TakeOwnership();
            }
        }
    }
}
