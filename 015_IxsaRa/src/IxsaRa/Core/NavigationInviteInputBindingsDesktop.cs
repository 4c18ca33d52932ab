/*
 * Turns desktop keyboard and mouse input into navigation invites that are sent through the
 * manager. Each frame, Update polls the invite key. A tap of 0.4 s or less sends a one-time invite
 * at the current viewpoint pose. With targetInviteSupport set, holding the key longer activates
 * the teleport; pressing and releasing the left mouse button during the hold then aims at a target
 * and sends that target pose as the invite. Continuous invites are not polled: platform transform
 * changes, enabling continuous mode and offset changes each resend the current pose.
 * navigationInviteManager must be assigned before Start, which subscribes to its events.
 */
using UnityEngine;
using TMPro;
using IxsaRa.Navigation;
using IxsaRa.InputSystem;
using IxsaRa.UI;

namespace IxsaRa.Core
{
	public class NavigationInviteInputBindingsDesktop : MonoBehaviour
	{
		[HideInInspector]
		public NavigationInviteManager navigationInviteManager = null;

		Camera mainCamera = null;
		NavigationPlatform navigationPlatform = null;
		Teleport teleport = null;

		public bool targetInviteSupport = false;

		// New Input System
		UnityEngine.InputSystem.InputAction inviteKeyIA = null;
		UnityEngine.InputSystem.InputAction mouseButtonLeftIA = null;
		UnityEngine.InputSystem.InputAction mouseScreenSpacePosIA = null;


		private void Start()
		{
			mainCamera = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>();
			navigationPlatform = UserManager.instance.GetLocalUser().GetNavigationPlatform();
			teleport = navigationPlatform.GetComponent<Teleport>();

			inviteKeyIA = ApplicationManager.instance.ixsaraIA.FindAction("InviteKey");
			mouseButtonLeftIA = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
			mouseScreenSpacePosIA = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");

			if (InfoDisplayManager.instance.inputBindingsDisplay != null)
			{
				InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("");
				InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("<b>Navigation Invite Bindings</b>");
				InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("I (+ Mouse-Left): Onetime Invite");
				InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("Settings Menu: Continuous Invite");
			}

			navigationPlatform.navTransformChangedEvent.AddListener(OnNavTransformChangedEvent);
			navigationInviteManager.enableContinuousInviteEvent.AddListener(OnEnableContinuousInviteEvent);
			navigationInviteManager.inviteOffsetHasChanged.AddListener(OnInviteOffsetHasChanged);
		}

		private void Update() 
		{

			OnetimeNavigationInvite();
		}

		/// <summary>
		/// Set false once a hold has activated the teleport, and reset only on key release. This
		/// stops a confirmed target, which returns the teleport to Idle, from reactivating it while
		/// the key is still held.
		/// </summary>
		bool inviteReadyFlag = true;

		/// <summary>
		/// Time.time of the latest invite key press. Comparing against it with 0.4 s separates a
		/// tap from a hold.
		/// </summary>
		float inviteKeyTriggerTime = 0.0f;
		private void OnetimeNavigationInvite()
		{
			if (navigationInviteManager == null) { return; }
			if (teleport == null) { return; }

			// START
			if (inviteKeyIA.WasPressedThisFrame()) 
			{
				inviteKeyTriggerTime = Time.time;
			}




			// Hold threshold example: if the key was pressed at t=5.0, then at t=5.45 the elapsed
			// 0.45 exceeds 0.4, so an Idle teleport becomes Active.
			if (inviteKeyIA.IsPressed() 
				&& targetInviteSupport
				&& inviteReadyFlag
				&& ((Time.time - inviteKeyTriggerTime) > 0.4f)
				&& teleport.teleportState == Teleport.TeleportState.Idle
				)
			{
				// Start TargetingInvite
				teleport.SetTeleportState(Teleport.TeleportState.Active);
				inviteReadyFlag = false;
			}

// Destroy invite or Press MouseButton left to confirm target position
			if (inviteKeyIA.WasReleasedThisFrame())
			{
				// Releasing the key while aiming cancels the teleport and sends nothing.
				if (teleport.teleportState == Teleport.TeleportState.Active || teleport.teleportState == Teleport.TeleportState.Targeting)
				{
					teleport.SetTeleportState(Teleport.TeleportState.Idle);
				}

				else if (teleport.teleportState == Teleport.TeleportState.Idle && ((Time.time - inviteKeyTriggerTime) <= 0.4f))
				{
					// The pose uses the camera's world position minus its local position scaled by
					// the platform's x scale, the platform's yaw only, and the platform's local
					// scale. For example, a camera at (3,1.7,4) with local (1,1.7,0) and scale 2
					// gives position (1,-1.7,4).
					Matrix4x4 outputMatrix = Matrix4x4.TRS(
													mainCamera.transform.position - mainCamera.transform.localPosition * navigationPlatform.transform.localScale.x, 
													Quaternion.Euler(0, navigationPlatform.transform.eulerAngles.y, 0), 
													navigationPlatform.transform.localScale);
					navigationInviteManager.OnetimeNavigationInvite(outputMatrix, true);
				}

				inviteReadyFlag = true;
			}












// INVITE with TELEPORT TARGET 

			// START TARGETING
			if (inviteKeyIA.IsPressed()
				&& mouseButtonLeftIA.WasPressedThisFrame()
				&& teleport.teleportState == Teleport.TeleportState.Active)
			{

				teleport.SetTeleportState(Teleport.TeleportState.Targeting);
			}

			// UPDATE TARGETING  
			if (inviteKeyIA.IsPressed())
			{
				if ((teleport.teleportState == Teleport.TeleportState.Active || teleport.teleportState == Teleport.TeleportState.Targeting))
				{
					Vector2 mousePosition = mouseScreenSpacePosIA.ReadValue<Vector2>();
					Ray ray = mainCamera.ScreenPointToRay(mousePosition);
					// The ray matrix sits at the ray origin and looks along the ray direction,
					// with world up as the up vector.
					Matrix4x4 frustumRayMatrix = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));

					teleport.UpdateTeleportRayAndCalcIntersection(frustumRayMatrix);
					teleport.UpdateCurrentTargetPoseVisualization();
				}
			}

			// FINISH TARGETING
			if (inviteKeyIA.IsPressed()
				&& mouseButtonLeftIA.WasReleasedThisFrame()
				&& teleport.teleportState == Teleport.TeleportState.Targeting) 
			{
				teleport.SetTeleportState(Teleport.TeleportState.Idle);

				// A target pose exists only when the ray found a valid intersection. Without one,
				// the confirm just returns to Idle.
				if(teleport.currentTargetPose != null)
				{
					Matrix4x4 outputMatrix = Matrix4x4.TRS(
													teleport.currentTargetPose.pos, 
													teleport.currentTargetPose.rot, 
													teleport.currentTargetPose.scale);
					navigationInviteManager.OnetimeNavigationInvite(outputMatrix, true);					
				}
			}




		}

		private void ContinuousNavigationInvite()
		{
			if (navigationInviteManager == null) { return; }

			// Continuous mode gates every event handler below, so all of them are no-ops while the
			// mode is off.
			if (!navigationInviteManager.ContinuousInviteIsEnabled()) { return; }

			Matrix4x4 outputMatrix = Matrix4x4.TRS(
											mainCamera.transform.position - mainCamera.transform.localPosition * navigationPlatform.transform.localScale.x, 
											Quaternion.Euler(0, navigationPlatform.transform.eulerAngles.y, 0), 
											navigationPlatform.transform.localScale);

			navigationInviteManager.ContinuousNavigationInvite(outputMatrix, true);
		}




		/// <summary>
		/// The flag comes from navTransformChangedEvent, and only a true flag resends the pose.
		/// </summary>
		private void OnNavTransformChangedEvent(bool flag)
		{
			if (flag)
			{
				ContinuousNavigationInvite();
			}
		}

		/// <summary>
		/// Offset changes resend without a flag check. ContinuousNavigationInvite still applies its
		/// own mode check.
		/// </summary>
		private void OnInviteOffsetHasChanged()
		{
			ContinuousNavigationInvite();
		}

		private void OnEnableContinuousInviteEvent(bool flag)
		{

			if (flag)
			{
				ContinuousNavigationInvite();
			}
		}



	}
}
