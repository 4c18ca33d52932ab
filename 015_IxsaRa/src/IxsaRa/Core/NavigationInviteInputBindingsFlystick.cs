/*
 * Turns tracked-controller input into one-time group navigation invites and previews where each
 * group member would land. Start collects an input adapter from every interaction origin of the
 * local viewing setup. In Update, the first adapter to press button 2 becomes active until button
 * 2 is released. While button 2 is held, pressing and releasing button 0 aims and confirms a
 * teleport target. Preview avatars for the local user and the group-filtered remote users follow
 * the target, and the confirmed pose is sent through the manager. Continuous invites are resent on
 * platform transform changes or when continuous mode is enabled, provided the manager reports the
 * mode on.
 */
using System.Collections.Generic;


using UnityEngine;
using IxsaRa.Navigation;
using IxsaRa.InputSystem;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
	public class NavigationInviteInputBindingsFlystick : MonoBehaviour
	{
		[HideInInspector]
		public NavigationInviteManager navigationInviteManager = null;

		[HideInInspector]
		private Camera mainCamera = null;
		[HideInInspector]
		private NavigationPlatform navigationPlatform = null;
		
		[HideInInspector]
		private List<InputAdapterBaseClass> inputAdapters = new List<InputAdapterBaseClass>();

		/// <summary>
		/// Not set in Start. It must be assigned from outside before the first button 2 press,
		/// because OnetimeGroupInvite dereferences it.
		/// </summary>
		[HideInInspector]
		public Teleport teleport = null;

		public bool targetInviteSupport = false;

		/// <summary>
		/// The adapter that started the current button 2 hold. It is null between holds, which lets
		/// any adapter start the next one.
		/// </summary>
		InputAdapterBaseClass activeInputAdapter = null;

		/// <summary>
		/// Holds one preview object per user. It is rebuilt on each button 2 press and emptied on
		/// release or confirm.
		/// </summary>
		private Dictionary<User, GameObject> teleportPosePreviews = new Dictionary<User, GameObject>();


		private void Start()
		{
			mainCamera = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>();
			navigationPlatform = UserManager.instance.GetLocalUser().GetNavigationPlatform();

			foreach (GameObject interactionOriginAdapter in UserManager.instance.GetLocalUser().GetViewingSetup().interactionOriginList)
			{
				inputAdapters.Add(interactionOriginAdapter.GetComponent<InputAdapterBaseClass>());
			}


			navigationPlatform.navTransformChangedEvent.AddListener(OnNavTransformChangedEvent);
			navigationInviteManager.enableContinuousInviteEvent.AddListener(OnEnableContinuousInviteEvent);
		}

		private void Update() 
		{
			OnetimeGroupInvite();
		}


		private void OnetimeGroupInvite()
		{
			if (navigationInviteManager == null) { return; }


// Get Input Adapter
			if (activeInputAdapter == null)
			{
				// Takes the first adapter, in interaction-origin order, that pressed button 2 this
				// frame. Other adapters are ignored until that hold ends.
				foreach (InputAdapterBaseClass inAD in inputAdapters)
				{
					if (inAD.GetButtonStateDown(2)) 
					{
						activeInputAdapter = inAD;							
						break;
					}
				}
			}

			if (activeInputAdapter == null) { return; }

            // Without targetInviteSupport the teleport stays Idle, so the targeting steps below do
            // nothing and no invite is sent. Previews are only created when support is on.
            if (activeInputAdapter.GetButtonStateDown(2) && targetInviteSupport)
            {
                // START TARGETING PROCEDURE
                if (teleport.teleportState == Teleport.TeleportState.Idle)
                {
                    teleport.SetTeleportState(Teleport.TeleportState.Active);
                }

                InitTeleportPosePreviews();
            }
			// FINISH TARGETING PROCEDURE
            if (activeInputAdapter.GetButtonStateUp(2))
            {
				// Releasing button 2 cancels any aiming without sending and removes the previews.
				if (teleport.teleportState == Teleport.TeleportState.Active || teleport.teleportState == Teleport.TeleportState.Targeting)
				{
					teleport.SetTeleportState(Teleport.TeleportState.Idle);
				}

				DestroyTeleportPosePreviews();			
            }

			// START TARGETING
            if (activeInputAdapter.GetButtonState(2) 
				&& activeInputAdapter.GetButtonStateDown(0)
				&& teleport.teleportState == Teleport.TeleportState.Active)
            {
				teleport.SetTeleportState(Teleport.TeleportState.Targeting);
            }

            // UPDATE TARGETING
            if (activeInputAdapter.GetButtonState(2))
            {
                if (teleport.teleportState == Teleport.TeleportState.Active || teleport.teleportState == Teleport.TeleportState.Targeting)
                {
					// The offset is 0, so the ray starts exactly at the adapter. Any nonzero
					// offset would be scaled by this object's lossy x scale.
					float castTeleport_RayOffset = 0;
                    Matrix4x4 frustumRayMatrix =
                        Matrix4x4.Translate(
                            activeInputAdapter.transform.position 
							+ activeInputAdapter.transform.forward * castTeleport_RayOffset * base.transform.lossyScale.x) * 
                            Matrix4x4.Rotate(Quaternion.LookRotation(activeInputAdapter.transform.forward, Vector3.up));


                    teleport.UpdateTeleportRayAndCalcIntersection(frustumRayMatrix);
                    teleport.UpdateCurrentTargetPoseVisualization();

					// Previews move only while the ray is being updated, so they track the latest
					// target pose.
					UpdateTeleportPosePreviews();
                }
            }
			


            // FINISH TARGETING SELECT TARGET POSITION
			if (activeInputAdapter.GetButtonState(2) 
				&& activeInputAdapter.GetButtonStateUp(0)
				&& teleport.teleportState == Teleport.TeleportState.Targeting)
			{
				teleport.SetTeleportState(Teleport.TeleportState.Idle);

				// With no valid intersection there is no target pose, so no invite is sent.
				if (teleport.currentTargetPose != null)
				{
					navigationInviteManager.OnetimeNavigationInvite(Matrix4x4.TRS(teleport.currentTargetPose.pos, teleport.currentTargetPose.rot, teleport.currentTargetPose.scale), true);
				}
				DestroyTeleportPosePreviews();				
			}


            // The adapter is cleared last, so the release branches above still see it in this
            // frame.
            if (activeInputAdapter.GetButtonStateUp(2)) { activeInputAdapter = null; }

		}


		private void InitTeleportPosePreviews()
		{
			// The list holds the remote users, narrowed to the local user's navigation group when
			// there is one, plus the local user.
			List<User> users = UserManager.instance.GetRemoteUsers();

// Filter Users
			if (UserManager.instance.GetLocalUser().GetNavigationGroup() != null)
			{
				users = UserManager.instance.FilterUsersByNavigationGroup(
					UserManager.instance.GetLocalUser().GetNavigationGroup(), 
					users);
			}

			users.Add(UserManager.instance.GetLocalUser());

			// Update teleportPosePreviews
			DestroyTeleportPosePreviews();
			int i = 0;
			foreach (User user in users)
			{
				// Each preview is a network geometry prefab told which avatar prefab to show. It
				// is enabled and placed on Unity's Ignore Raycast layer, which default raycasts
				// skip.
				GameObject vis = GameObject.Instantiate(Resources.Load("Prefabs/NetworkGeometryPrefab", typeof(GameObject))) as GameObject;
				// The counter only makes the names distinct, for example a suffix ending in
				// PosePreview0, PosePreview1.
				vis.name = vis.name + "_Teleport_PosePreview"+i;
				NetworkGeometryPrefab networkGeometryPrefab = vis.GetComponent<NetworkGeometryPrefab>();
				networkGeometryPrefab.SetPrefabPath("Avatar/Avatar-PosePreview");
				networkGeometryPrefab.SetEnableFlag(true);
				networkGeometryPrefab.SetLayerMask("Ignore Raycast");

				// Register visualization in list
				teleportPosePreviews.Add(user, vis);
				i++;
			}
		}

		private void DestroyTeleportPosePreviews()
		{
			// Unity's Destroy is deferred to the end of the frame. The dictionary is emptied
			// immediately, so new previews can be registered in the same frame.
			foreach (User user in teleportPosePreviews.Keys)
			{
				GameObject.Destroy(teleportPosePreviews[user]);
			}

			teleportPosePreviews.Clear();
		}

		private void UpdateTeleportPosePreviews()
		{
			Matrix4x4 targetMatrix = Matrix4x4.TRS(teleport.currentTargetPose.pos, teleport.currentTargetPose.rot, teleport.currentTargetPose.scale);
			foreach (User user in teleportPosePreviews.Keys)
			{
				// Each user's local camera matrix is dropped to floor height (y set to 0), keeping
				// its rotation and scale, and then applied on top of the target. The preview
				// therefore stands where that user would end up. For example, a target at (10,0,5)
				// with no rotation and a user camera at local (1,1.7,2) give a preview at
				// (11,0,7).
				Matrix4x4 localTrackingRelativeNavMatrix = user.GetLocalCameraMatrix();
        		localTrackingRelativeNavMatrix = Matrix4x4.TRS(new Vector3(localTrackingRelativeNavMatrix.GetPosition().x, 0, localTrackingRelativeNavMatrix.GetPosition().z), localTrackingRelativeNavMatrix.rotation, localTrackingRelativeNavMatrix.lossyScale);

				Matrix4x4 outputMatrix = targetMatrix * localTrackingRelativeNavMatrix;

				teleportPosePreviews[user].GetComponent<NetworkGeometryPrefab>().SetTransform(
					outputMatrix.GetPosition(),
					outputMatrix.rotation,
					outputMatrix.lossyScale);
			}
		}



		private void ContinuousGroupInvite()
		{
			if (navigationInviteManager == null) { return; }

			if (!navigationInviteManager.ContinuousInviteIsEnabled()) { return; }

			// This is the same viewpoint pose as the desktop bindings: camera world position minus
			// its local position scaled by the platform x scale, the platform's yaw, and the
			// platform's local scale.
			Matrix4x4 outputMatrix = Matrix4x4.TRS(
											mainCamera.transform.position - mainCamera.transform.localPosition * navigationPlatform.transform.localScale.x, 
											Quaternion.Euler(0, navigationPlatform.transform.eulerAngles.y, 0), 
											navigationPlatform.transform.localScale);

			navigationInviteManager.ContinuousNavigationInvite(outputMatrix, true);
		}




		/// <summary>
		/// Only a true flag from the platform's transform event resends the continuous invite.
		/// </summary>
		private void OnNavTransformChangedEvent(bool flag)
		{
			if (flag)
			{
				ContinuousGroupInvite();
			}
		}

		/// <summary>
		/// Enabling continuous mode sends the current pose immediately, so receivers do not wait
		/// for the next platform move.
		/// </summary>
		private void OnEnableContinuousInviteEvent(bool flag)
		{
			if (flag)
			{
				ContinuousGroupInvite();
			}
		}



	}
}
