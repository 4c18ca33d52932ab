/*
 * Sends navigation invites for mobile viewing setups. GetInvitePoseMatrix builds the pose from the
 * global camera matrix minus the position of the freshly computed local camera matrix, keeping
 * only the camera's yaw and the platform's local scale. OnetimeNavigationInvite is public and
 * sends that pose once. Continuous invites are resent on platform, mode and offset events while
 * the manager reports continuous mode on.
 */
using UnityEngine;
using TMPro;
using IxsaRa.ViewingSetupModule;
using IxsaRa.Navigation;
using IxsaRa.InputSystem;
using IxsaRa.UI;



namespace IxsaRa.Core
{
	public class NavigationInviteInputBindingsMobiles : MonoBehaviour
	{
		[HideInInspector]
		public NavigationInviteManager navigationInviteManager = null;

		Camera mainCamera = null;
		NavigationPlatform navigationPlatform = null;



		private void Start()
		{
			mainCamera = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>();
			navigationPlatform = UserManager.instance.GetLocalUser().GetNavigationPlatform();

			navigationPlatform.navTransformChangedEvent.AddListener(OnNavTransformChangedEvent);
			navigationInviteManager.enableContinuousInviteEvent.AddListener(OnEnableContinuousInviteEvent);
			navigationInviteManager.inviteOffsetHasChanged.AddListener(OnInviteOffsetHasChanged);
		}


		Matrix4x4 GetInvitePoseMatrix()
		{
			ViewingSetup vs = UserManager.instance.GetLocalUser().GetViewingSetup();

			Matrix4x4 exceptedCameraMatrix = vs.GetGlobalCameraMatrix(0);
			Matrix4x4 inputMatrix = vs.CalcAndGetLocalCameraMatrix();
			
			// Example: a global camera at (5,1.6,2) with a local camera position of (1,1.6,0)
			// gives an invite position of (4,0,2).
			return Matrix4x4.TRS(
				exceptedCameraMatrix.GetPosition()-inputMatrix.GetPosition(), 
				Quaternion.Euler(0, exceptedCameraMatrix.rotation.eulerAngles.y, 0), 
				navigationPlatform.transform.localScale);
		}




		/// <summary>
		/// navigationInviteManager must be assigned before calling this, because this path has no
		/// null check.
		/// </summary>
		public void OnetimeNavigationInvite()
		{
			navigationInviteManager.OnetimeNavigationInvite(GetInvitePoseMatrix(), true);
		}


		private void ContinuousNavigationInvite()
		{
			if (navigationInviteManager == null) { return; }

			if (!navigationInviteManager.ContinuousInviteIsEnabled()) { return; }

			navigationInviteManager.ContinuousNavigationInvite(GetInvitePoseMatrix(), true);
		}



		// On Events
		private void OnNavTransformChangedEvent(bool flag)
		{
			if (flag)
			{
				ContinuousNavigationInvite();
			}
		}

		/// <summary>
		/// Offset changes resend without a flag check. The continuous-mode check still applies.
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
