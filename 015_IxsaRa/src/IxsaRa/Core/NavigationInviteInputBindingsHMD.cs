/*
 * Turns head-mounted display controller input into navigation invites. Update watches button 2 on
 * both adapters. Releasing it on one hand, while the other hand's button 2 is up, accepts an open
 * consent dialog if there is one. Otherwise, if no teleport was started during that hold and the
 * controller is held above the camera, it sends a one-time invite. Pressing button 0 during a
 * one-handed button 2 hold marks a teleport as started, which suppresses the invite on release.
 * Continuous invites are resent on platform changes, mode enabling and offset changes, provided
 * continuous mode is on.
 */
using UnityEngine;
using IxsaRa.Navigation;
using IxsaRa.InputSystem;

namespace IxsaRa.Core
{
	public class NavigationInviteInputBindingsHMD : MonoBehaviour
	{
		[HideInInspector]
		public NavigationInviteManager navigationInviteManager = null;

		Camera mainCamera = null;
		NavigationPlatform navigationPlatform = null;

		/// <summary>
		/// These come from interaction origins 0 and 1 of the local viewing setup. Update returns
		/// early if either lacks an input adapter.
		/// </summary>
		InputAdapterBaseClass inputAdapterRight = null;
		InputAdapterBaseClass inputAdapterLeft = null;

		/// <summary>
		/// Set when button 0 goes down during a one-handed button 2 hold. It is cleared on every
		/// one-handed button 2 release, so it covers a single hold.
		/// </summary>
		bool teleportProcessStartedFlag = false;

		
		private void Start()
		{
			mainCamera = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>();
			navigationPlatform = UserManager.instance.GetLocalUser().GetNavigationPlatform();

			inputAdapterRight = UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(0).GetComponent<InputAdapterBaseClass>();
            inputAdapterLeft = UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(1).GetComponent<InputAdapterBaseClass>();

			navigationPlatform.navTransformChangedEvent.AddListener(OnNavTransformChangedEvent);
			navigationInviteManager.enableContinuousInviteEvent.AddListener(OnEnableContinuousInviteEvent);
			navigationInviteManager.inviteOffsetHasChanged.AddListener(OnInviteOffsetHasChanged);

		}

		private void Update()
		{
			// END INPUT
			if (inputAdapterRight == null) { return; }
			if (inputAdapterLeft == null) { return; }

			// The other hand's button 2 must be up, so a release during a two-handed hold is
			// ignored here.
			if (inputAdapterRight.GetButtonStateUp(2) && !inputAdapterLeft.GetButtonState(2))
			{
				// User MENU invites
				if(NavigationInviteManager.instance.GetConsentDialogMenu() != null)
				{
					NavigationInviteManager.instance.GetConsentDialogMenu().AcceptInvite();
				}
	
				else if (!teleportProcessStartedFlag)
				{
					// Both the controller and the camera are moved into the platform's local
					// frame, so the height test ignores the platform's position, rotation and
					// scale. For example, a controller at local y 2.0 above a camera at 1.7
					// triggers the invite; at 1.2 it does not.
					Matrix4x4 exceptedNavigationMatrix = navigationPlatform.transform.worldToLocalMatrix;

					Matrix4x4 controllerMatrix = inputAdapterRight.transform.localToWorldMatrix;
					Matrix4x4 cameraMatrix = mainCamera.transform.localToWorldMatrix;

					controllerMatrix = exceptedNavigationMatrix * controllerMatrix;
					cameraMatrix = exceptedNavigationMatrix * cameraMatrix;

					if (controllerMatrix.GetPosition().y > cameraMatrix.GetPosition().y) 
					{
						// Init onetime invite
						OnetimeNavigationInvite();
					}
				}

				// Cleared whether or not an invite was sent, so the next hold starts without a
				// recorded teleport.
				teleportProcessStartedFlag = false;


			}

			if (inputAdapterLeft.GetButtonStateUp(2) && !inputAdapterRight.GetButtonState(2))
			{
				// User MENU invites
				if(NavigationInviteManager.instance.GetConsentDialogMenu() != null)
				{
					NavigationInviteManager.instance.GetConsentDialogMenu().AcceptInvite();
				}

				else if (!teleportProcessStartedFlag)
				{
					Matrix4x4 exceptedNavigationMatrix = navigationPlatform.transform.worldToLocalMatrix;

					Matrix4x4 controllerMatrix = inputAdapterLeft.transform.localToWorldMatrix;
					Matrix4x4 cameraMatrix = mainCamera.transform.localToWorldMatrix;

					controllerMatrix = exceptedNavigationMatrix * controllerMatrix;
					cameraMatrix = exceptedNavigationMatrix * cameraMatrix;

					if (controllerMatrix.GetPosition().y > cameraMatrix.GetPosition().y) 
					{
						// Init onetime invite
						OnetimeNavigationInvite();
					}
				}

				teleportProcessStartedFlag = false;


			}

			// These checks run after the release checks, and the flag they set is read on the next
			// release.
			if ((inputAdapterLeft.GetButtonStateDown(0) && inputAdapterLeft.GetButtonState(2) && !inputAdapterRight.GetButtonState(2)))
			{
				teleportProcessStartedFlag = true;
			}
			if ((inputAdapterRight.GetButtonStateDown(0)  && inputAdapterRight.GetButtonState(2) && !inputAdapterLeft.GetButtonState(2)))
			{
				teleportProcessStartedFlag = true;
			}



		}


		private void OnetimeNavigationInvite()
		{
			if (navigationInviteManager == null) { return; }

            Matrix4x4 outputMatrix = Matrix4x4.identity;
            // In a registered tracking space, the invite is simply the platform pose reduced to
            // yaw, with its lossy scale.
            if (UserManager.instance.GetLocalUser().GetViewingSetup().GetRegisteredInTrackingSpaceFlag())
            {
                outputMatrix =
                    Matrix4x4.TRS(
                        navigationPlatform.transform.position,
                        Quaternion.Euler(0, navigationPlatform.transform.eulerAngles.y, 0),
                        navigationPlatform.transform.lossyScale);
            } else
            {
                Matrix4x4
                    navigationMatrix = Matrix4x4.TRS(
                        navigationPlatform.transform.position,
                        Quaternion.Euler(0, navigationPlatform.transform.eulerAngles.y, 0),
                        navigationPlatform.transform.lossyScale);

                // Otherwise the camera's yaw-only pose is expressed in platform space. Its
                // position is flattened to y 0 and composed back onto the platform, so the invite
                // marks the viewer's floor spot and heading. For example, with the platform at the
                // origin, unit scale and yaw 0, a camera at (2,1.7,3) with yaw 90 gives (2,0,3)
                // with yaw 90.
                Matrix4x4 holderMatrix =
                    Matrix4x4.TRS(
                        mainCamera.transform.position,
                        Quaternion.Euler(0, mainCamera.transform.eulerAngles.y, 0),
                        mainCamera.transform.lossyScale);

                Matrix4x4 localMatrix = navigationMatrix.inverse * holderMatrix;

                // Only x, z and rotation are taken from the local matrix. Scale comes from the
                // platform matrix alone.
                outputMatrix = navigationMatrix * (Matrix4x4.Translate(new Vector3(localMatrix.GetPosition().x, 0, localMatrix.GetPosition().z)) * Matrix4x4.Rotate(localMatrix.rotation));
            }

            navigationInviteManager.OnetimeNavigationInvite(outputMatrix, true);
        }

		/// <summary>
		/// This repeats the pose computation of OnetimeNavigationInvite, but sends it through the
		/// continuous path and only while continuous mode is on.
		/// </summary>
		private void ContinuousNavigationInvite()
		{
			if (navigationInviteManager == null) { return; }

			if (!navigationInviteManager.ContinuousInviteIsEnabled()) { return; }

			Matrix4x4 outputMatrix = Matrix4x4.identity;
            if (UserManager.instance.GetLocalUser().GetViewingSetup().GetRegisteredInTrackingSpaceFlag())
            {
                outputMatrix =
                    Matrix4x4.TRS(
                        navigationPlatform.transform.position,
                        Quaternion.Euler(0, navigationPlatform.transform.eulerAngles.y, 0),
                        navigationPlatform.transform.lossyScale);
            }
            else
            {
                Matrix4x4
                    navigationMatrix = Matrix4x4.TRS(
                        navigationPlatform.transform.position,
                        Quaternion.Euler(0, navigationPlatform.transform.eulerAngles.y, 0),
                        navigationPlatform.transform.lossyScale);

                Matrix4x4 holderMatrix =
                    Matrix4x4.TRS(
                        mainCamera.transform.position,
                        Quaternion.Euler(0, mainCamera.transform.eulerAngles.y, 0),
                        mainCamera.transform.lossyScale);

                Matrix4x4 localMatrix = navigationMatrix.inverse * holderMatrix;

                outputMatrix = navigationMatrix * (Matrix4x4.Translate(new Vector3(localMatrix.GetPosition().x, 0, localMatrix.GetPosition().z)) * Matrix4x4.Rotate(localMatrix.rotation));
            }

            navigationInviteManager.ContinuousNavigationInvite(outputMatrix, true);



		}

		/// <summary>
		/// Only a true flag from the platform's transform event triggers a resend.
		/// </summary>
		private void OnNavTransformChangedEvent(bool flag)
		{
			if (flag)
			{
				ContinuousNavigationInvite();
			}
		}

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
