/*
 * Maps the inputs of two tracked controllers and the head camera onto steering, world grab,
 * teleport and navigation reset, and runs ground following after them each frame. Init must run
 * before Update: it creates or configures the Steering, WorldGrab and Teleport components and
 * hooks the transition and world-grab events. Update handles the menu-button reset first, then,
 * unless navigation is blocked, feeds each supported technique from the input adapters. Teleport
 * is a trigger-driven state machine bound to the controller that started it, and ground following
 * is blocked whenever a world grab or a transition is active.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;
using UnityEngine.InputSystem;       // for Input System
using UnityEngine.InputSystem.XR;   // for Haptic Device Capabilities (InputSystem)
using IxsaRa.InputSystem;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Navigation
{
	public class NavigationTrackedControllerHMD : NavigationBaseClass
	{
		/// <summary>
		/// Adapters for each controller; they are not created or checked here and must be set
		/// before Update runs, because every input method reads them unguarded.
		/// </summary>
		[HideInInspector] public InputAdapterHMDController rightInputAdapter;
		[HideInInspector] public InputAdapterHMDController leftInputAdapter;

		[SerializeField] private Steering steering;
		[SerializeField] private Teleport teleport;
		[SerializeField] private WorldGrab worldGrab;
		[SerializeField] private Groundfollowing groundfollowing;

		/// <summary>
		/// Trigger levels for teleport: 0.1 marks starting and ending an aim, 0.9 marks switching
		/// from position to rotation definition. Each level is tested by comparing GetValue against
		/// GetValueLF.
		/// </summary>
		private float triggerMinThreshold = 0.1f;
		private float triggerFullThreshold = 0.9f;

		/// <summary>
		/// Time the menu button went down; null when no press is being timed, which also keeps a
		/// release after a long-press reset from firing a second reset.
		/// </summary>
		private float? resetNavigationDownTime;

		// Transition and World Grab States
		bool worldGrabActiveFlag = false;
		/// <summary>
		/// Mirrors of the world-grab and transition events, combined to block ground following.
		/// </summary>
		bool transitionActiveFlag = false;

		public enum TranslationDirectionReference
		{
			HEAD,
			RIGHT,
			LEFT
		}

		/// <summary>
		/// Selects whether steering directions follow the head camera or one of the controllers.
		/// </summary>
		public TranslationDirectionReference translationDirectionReference;

		/// <summary>
		/// Controller that owns the current teleport: 0 none, 1 right, 2 left. Only the owner's
		/// button and trigger affect the teleport until this is reset to 0.
		/// </summary>
		int teleportAssociatedController = 0;

		protected override void Awake()
		{
			base.Awake();
		}

		/// <summary>
		/// Components created here get the platform and a default mode; components assigned in the
		/// inspector keep their own, but all of them receive the camera and raycast references.
		/// Saved velocities override the steering defaults. Groundfollowing is only looked up on
		/// this GameObject, never added, so it may stay null.
		/// </summary>
		public override void Init()
		{
			navigationPlatform.RegisterTransitionEventListener(OnTransitionEvent);
			
			if (steering == null)
			{
				steering = gameObject.AddComponent<Steering>();
				steering.navigationPlatform = navigationPlatform;
			}

			steering.mainCamera = cameraGO;
			steering.cameraRaycast = NavigationInitializer.instance.cameraRaycast;

			if (PlayerPrefs.HasKey("TranslationVelocity"))
			{
				steering.transVel = PlayerPrefs.GetFloat("TranslationVelocity");
			}

			if (PlayerPrefs.HasKey("RotationVelocity"))
			{
				steering.rotVel = PlayerPrefs.GetFloat("RotationVelocity");
			}

			if (worldGrab == null)
			{
				worldGrab = gameObject.AddComponent<WorldGrab>();
				worldGrab.grabMode = WorldGrab.GrabMode.RAY;
			}
			worldGrab.activeEvent.AddListener(OnWorldGrabActiveEvent);
			worldGrab.mainCameraGO = cameraGO;
			worldGrab.cameraRaycast = NavigationInitializer.instance.cameraRaycast;
			worldGrab.depthSamplingCameraRaycast = NavigationInitializer.instance.depthSamplingCameraRaycast;

			if (teleport == null)
			{
				teleport = gameObject.AddComponent<Teleport>();
				teleport.navigationPlatform = navigationPlatform;
				teleport.intersectionMode = Teleport.IntersectionMode.PARABOLA;
			}
			teleport.mainCamera = cameraGO;
			teleport.targetSelector = targetSelector;
			// Default teleport ray length; SetFarClip replaces it.
			teleport.targetSelector.rayLength = 100;

			if (groundfollowing == null)
			{
				groundfollowing = gameObject.GetComponent<Groundfollowing>();
			}
		}

		/// <summary>
		/// The reset check runs even when navigation is blocked. Ground following runs after the
		/// input mapping in the same frame; this explicit call comes on top of any call
		/// Groundfollowing makes itself when its triggerPolicy is not EXPLICIT.
		/// </summary>
		void Update()
		{
			UpdateNavigationReset();

			if (!navigationBlockedFlag)
			{
				if (steeringSupportFlag) MapSteeringInput();
				if (worldgrabSupportFlag) MapWorldGrabInput();
				if (teleportSupportFlag) MapTeleportInput();
				groundfollowing?.GroundfollowingUpdate();
			}
		}

		/// <summary>
		/// A press on either menu button starts the timer. A release within 1.5 seconds tries
		/// teleport.ResetNavigationToLastPose and falls back to a full reset when that fails;
		/// holding past 1.5 seconds performs the full reset while the button is still down.
		/// Example: pressed at 10.0 and released at 11.2 gives 1.2, a short press; still held at
		/// 11.6 triggers the full reset and clears the timer.
		/// </summary>
		private void UpdateNavigationReset()
		{
			// Navigation Reset
			if (rightInputAdapter.GetButtonStateDown(InputSystemManager.ButtonTypes.MENUBUTTON) ||
				leftInputAdapter.GetButtonStateDown(InputSystemManager.ButtonTypes.MENUBUTTON))
			{
				resetNavigationDownTime = Time.time;
			}

			if(resetNavigationDownTime != null)
			{
				// single click reset navigation to last pose before teleport
				if(rightInputAdapter.GetButtonStateUp(InputSystemManager.ButtonTypes.MENUBUTTON) ||
					leftInputAdapter.GetButtonStateUp(InputSystemManager.ButtonTypes.MENUBUTTON))
				{
					float? timeSinceDown = Time.time - resetNavigationDownTime;
					float navigationResetTimespan = 1.5f;

					if(timeSinceDown <= navigationResetTimespan)
					{
						bool success = teleport.ResetNavigationToLastPose();

						if (!success)
						{
							navigationPlatform.TriggerNavigationReset();
							teleport.ClearTeleportHistory();
						}
					}
					// Cleared on release whether or not the short-press reset ran.
					resetNavigationDownTime = null;
				}

				// long press reset navigation to initial position
				if (rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.MENUBUTTON) ||
					leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.MENUBUTTON))
				{
					float? timeSinceDown = Time.time - resetNavigationDownTime;
					float navigationResetTimespan = 1.5f;

					if (timeSinceDown > navigationResetTimespan)
					{
						navigationPlatform.TriggerNavigationReset();
						teleport.ClearTeleportHistory();
						resetNavigationDownTime = null;
					}
				}
			}
		}

		/// <summary>
		/// The chosen reference is reduced to its yaw inside this component's frame and returned to
		/// world space, so pitching or rolling the head or controller does not tilt the steering
		/// direction; position and scale are kept.
		/// </summary>
		private void MapSteeringInput()
		{
			if(steering == null) return;

			Matrix4x4? steeringReferenceMatrix = null;
			if(translationDirectionReference == TranslationDirectionReference.HEAD)
			{
				steeringReferenceMatrix = cameraGO.transform.localToWorldMatrix;
			}
			if(translationDirectionReference == TranslationDirectionReference.RIGHT)
			{
				steeringReferenceMatrix = rightInputAdapter.transform.localToWorldMatrix;
			}
			else if(translationDirectionReference == TranslationDirectionReference.LEFT)
			{
				steeringReferenceMatrix = leftInputAdapter.transform.localToWorldMatrix;
			}

			if (steeringReferenceMatrix != null)
			{
				// transform steeringReferenceMatrix to respect rotation of platform
				steeringReferenceMatrix = transform.localToWorldMatrix.inverse * steeringReferenceMatrix;

				// apply rotation in y-axis only
				Vector3 referencePosition = steeringReferenceMatrix.Value.GetColumn(3);
				float newy = 0;
				Quaternion referenceRotation = Quaternion.Euler(newy, steeringReferenceMatrix.Value.rotation.eulerAngles.y, 0);
				Vector3 referenceScale = steeringReferenceMatrix.Value.lossyScale;
				steeringReferenceMatrix = Matrix4x4.TRS(referencePosition, referenceRotation, referenceScale);
				steeringReferenceMatrix = transform.localToWorldMatrix * steeringReferenceMatrix;
			}

			// #### SteeringTranslation ####
			Vector3 leftRightTranslationInput = new Vector3(leftInputAdapter.GetValue(InputSystemManager.AxisTypes.JOYSTICK_AXIS_X), 0, rightInputAdapter.GetValue(InputSystemManager.AxisTypes.JOYSTICK_AXIS_Y));
			// Left stick X moves sideways and right stick Y moves forward; left stick Y is passed
			// on its own below as vertical movement.
			steering.MapTranslationInput(leftRightTranslationInput, 3, null, steeringReferenceMatrix);

			Vector3 leftTranslationInput = new Vector3(0, leftInputAdapter.GetValue(InputSystemManager.AxisTypes.JOYSTICK_AXIS_Y), 0);
			steering.MapTranslationInput(leftTranslationInput, 3, null, steeringReferenceMatrix);

			// #### SteeringRotation ####
			Vector3 rotationInput = new Vector3(0, rightInputAdapter.GetValue(InputSystemManager.AxisTypes.JOYSTICK_AXIS_X), 0);
			// Right stick X turns the platform, with the camera matrix passed as the rotation
			// reference.
			steering.MapRotationInput(rotationInput, cameraGO.transform.localToWorldMatrix);
		}

		/// <summary>
		/// Each frame passes, for every controller whose PRIMARYSECONDARY_TRIGGER button is held,
		/// its GetMatrix and GetMatrixLF poses in this component's local frame, and null for each
		/// released controller; with neither held all four arguments are null. The four branches
		/// cover every combination of the two button states.
		/// </summary>
		private void MapWorldGrabInput()
		{
			if(worldGrab == null) return;

			if (!rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYSECONDARY_TRIGGER) &&
				!leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYSECONDARY_TRIGGER))
			{
				// both controllers not in grab state
				worldGrab.UpdateDualControllerWorldGrab(null, null, null, null);
			}
			// Right controller active
			else if (rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYSECONDARY_TRIGGER) &&
				!leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYSECONDARY_TRIGGER))
			{
				// transform matrices to platform space
				Matrix4x4 rightTransform = transform.localToWorldMatrix;
				rightTransform = rightTransform.inverse * rightInputAdapter.GetMatrix();
				Matrix4x4 rightTransformLF = transform.localToWorldMatrix;
				rightTransformLF = rightTransformLF.inverse * rightInputAdapter.GetMatrixLF();

				worldGrab.UpdateDualControllerWorldGrab(rightTransform, rightTransformLF, null, null);
			}
			// Left controller active
			else if (!rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYSECONDARY_TRIGGER) &&
				leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYSECONDARY_TRIGGER))
			{
				// transform matrices to platform space
				Matrix4x4 leftTransform = transform.localToWorldMatrix;
				leftTransform = leftTransform.inverse * leftInputAdapter.GetMatrix();
				Matrix4x4 leftTransformLF = transform.localToWorldMatrix;
				leftTransformLF = leftTransformLF.inverse * leftInputAdapter.GetMatrixLF();

				worldGrab.UpdateDualControllerWorldGrab(null, null, leftTransform, leftTransformLF);
			}
			// Both controllers active
			else if (rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYSECONDARY_TRIGGER) &&
				leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYSECONDARY_TRIGGER))
			{
				// transform matrices to platform space
				Matrix4x4 rightTransform = transform.localToWorldMatrix;
				rightTransform = rightTransform.inverse * rightInputAdapter.GetMatrix();
				Matrix4x4 rightTransformLF = transform.localToWorldMatrix;
				rightTransformLF = rightTransformLF.inverse * rightInputAdapter.GetMatrixLF();

				// transform matrices to platform space
				Matrix4x4 leftTransform = transform.localToWorldMatrix;
				leftTransform = leftTransform.inverse * leftInputAdapter.GetMatrix();
				Matrix4x4 leftTransformLF = transform.localToWorldMatrix;
				leftTransformLF = leftTransformLF.inverse * leftInputAdapter.GetMatrixLF();

				worldGrab.UpdateDualControllerWorldGrab(rightTransform, rightTransformLF, leftTransform, leftTransformLF);
			}
		}

		/// <summary>
		/// Teleport follows a state machine driven by the owning controller's button and trigger:
		/// OFF, then POSITION_DEF, then ROTATION_DEF, then TRANSITION, with ways back to OFF. Each
		/// step below checks the owner and the current state, so steps for the wrong controller or
		/// state are ignored.
		/// </summary>
		private void MapTeleportInput()
		{
			if(teleport == null) return;

			// #### Teleport Right - position selection ####
			if(rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON) && 
				rightInputAdapter.GetValue(InputSystemManager.AxisTypes.TRIGGER) >= triggerMinThreshold && 
				rightInputAdapter.GetValueLF(InputSystemManager.AxisTypes.TRIGGER) < triggerMinThreshold && 
				teleport.teleportState == Teleport.TeleportState.OFF)
			{
				// Starting requires teleport OFF, so one controller cannot take over an aim
				// already owned by the other.
				teleportAssociatedController = 1;
				teleport.SetTeleportState(Teleport.TeleportState.POSITION_DEF);
				teleport.UpdateTeleportRayAndCalcIntersection(rightInputAdapter.GetMatrix());
				teleport.UpdateCurrentTargetPoseVisualization();
			}

			// #### Teleport Left - position selection ####
			if(leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON) && 
				leftInputAdapter.GetValue(InputSystemManager.AxisTypes.TRIGGER) >= triggerMinThreshold && 
				leftInputAdapter.GetValueLF(InputSystemManager.AxisTypes.TRIGGER) < triggerMinThreshold && 
				teleport.teleportState == Teleport.TeleportState.OFF)
			{
				teleportAssociatedController = 2;
				teleport.SetTeleportState(Teleport.TeleportState.POSITION_DEF);
				teleport.UpdateTeleportRayAndCalcIntersection(leftInputAdapter.GetMatrix());
				teleport.UpdateCurrentTargetPoseVisualization();
			}

			// #### Teleport cancellation on button release ####
			if ((teleportAssociatedController == 1 && rightInputAdapter.GetButtonStateUp(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON)) ||
				(teleportAssociatedController == 2 && leftInputAdapter.GetButtonStateUp(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON)))
			{
				// Releasing the owner's button cancels aiming in either definition state; in any
				// other state the owner is kept.
				if (teleport.teleportState == Teleport.TeleportState.POSITION_DEF || teleport.teleportState == Teleport.TeleportState.ROTATION_DEF)
				{
					teleport.SetTeleportState(Teleport.TeleportState.OFF);
					teleportAssociatedController = 0;
				}
			}

			// #### Teleport - position confirmation and switching to rotation ####
			if ((teleportAssociatedController == 1 &&
				rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON) &&
				rightInputAdapter.GetValue(InputSystemManager.AxisTypes.TRIGGER) >= triggerFullThreshold &&
				rightInputAdapter.GetValueLF(InputSystemManager.AxisTypes.TRIGGER) < triggerFullThreshold) ||
				(teleportAssociatedController == 2 &&
				leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON) &&
				leftInputAdapter.GetValue(InputSystemManager.AxisTypes.TRIGGER) >= triggerFullThreshold &&
				leftInputAdapter.GetValueLF(InputSystemManager.AxisTypes.TRIGGER) < triggerFullThreshold))
			{
				// GetValue at or above 0.9 with GetValueLF below 0.9, for example 0.95 and 0.5,
				// fixes the position and moves on to defining rotation.
				if (teleport.teleportState == Teleport.TeleportState.POSITION_DEF)
				{
					teleport.SetTeleportState(Teleport.TeleportState.ROTATION_DEF);
				}
			}

			// #### Teleport - position confrimation update of target position ####
			if (teleportAssociatedController == 1 &&
				rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON) &&
				rightInputAdapter.GetValue(InputSystemManager.AxisTypes.TRIGGER) >= triggerMinThreshold)
			{
				if (teleport.teleportState == Teleport.TeleportState.POSITION_DEF || teleport.teleportState == Teleport.TeleportState.ROTATION_DEF)
				{
					// The ray and target visualization keep following the owning controller while
					// its trigger stays at or above 0.1 in either definition state.
					teleport.UpdateTeleportRayAndCalcIntersection(rightInputAdapter.GetMatrix());
					teleport.UpdateCurrentTargetPoseVisualization();
				}
			}
			if (teleportAssociatedController == 2 &&
				leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON) &&
				leftInputAdapter.GetValue(InputSystemManager.AxisTypes.TRIGGER) >= triggerMinThreshold)
			{
				if (teleport.teleportState == Teleport.TeleportState.POSITION_DEF || teleport.teleportState == Teleport.TeleportState.ROTATION_DEF)
				{
					teleport.UpdateTeleportRayAndCalcIntersection(leftInputAdapter.GetMatrix());
					teleport.UpdateCurrentTargetPoseVisualization();
				}
			}

			// #### Teleport - position or rotation confirmation and finishing ####
			if ((teleportAssociatedController == 1 &&
				rightInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON) &&
				rightInputAdapter.GetValue(InputSystemManager.AxisTypes.TRIGGER) < triggerMinThreshold &&
				rightInputAdapter.GetValueLF(InputSystemManager.AxisTypes.TRIGGER) >= triggerMinThreshold) ||
				(teleportAssociatedController == 2 &&
				leftInputAdapter.GetButtonState(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON) &&
				leftInputAdapter.GetValue(InputSystemManager.AxisTypes.TRIGGER) < triggerMinThreshold &&
				leftInputAdapter.GetValueLF(InputSystemManager.AxisTypes.TRIGGER) >= triggerMinThreshold))
			{
				// GetValue below 0.1 with GetValueLF at or above it, for example 0.05 and 0.3,
				// abandons the teleport in POSITION_DEF and proceeds to TRANSITION in
				// ROTATION_DEF. Ownership is released either way.
				if (teleport.teleportState == Teleport.TeleportState.POSITION_DEF)
				{
					teleport.SetTeleportState(Teleport.TeleportState.OFF);
				}
				else if (teleport.teleportState == Teleport.TeleportState.ROTATION_DEF)
				{
					teleport.SetTeleportState(Teleport.TeleportState.TRANSITION);
				}

				teleportAssociatedController = 0;
			}
		}

		public override void SetFarClip(float value)
		{
			// The far clip distance doubles as the teleport ray length, replacing the 100 set in
			// Init.
			teleport.targetSelector.rayLength = value;
		}


		// #################### Transition and World Grab Communication ####################
		private void OnTransitionEvent(bool flag)
		{
			transitionActiveFlag = flag;
			AggregateGroundfollowingBlockedState();
		}

		private void OnWorldGrabActiveEvent(bool flag)
		{
			worldGrabActiveFlag = flag;
			AggregateGroundfollowingBlockedState();
		}
		/// <summary>
		/// Ground following stays blocked while either a world grab or a transition is active;
		/// since SetBlockedFlag clears the cached hit on every call, each event also drops the
		/// stale ground point.
		/// </summary>
		private void AggregateGroundfollowingBlockedState()
		{
			groundfollowing?.SetBlockedFlag(worldGrabActiveFlag || transitionActiveFlag);
		}
	}
}
