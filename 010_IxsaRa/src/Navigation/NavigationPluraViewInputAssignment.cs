/*
 * Gives the NavigationPluraView component on the same GameObject its fifteen keyboard and mouse
 * input actions, each looked up by name from the InputManager singleton, and then removes itself.
 * Running in Awake puts the actions in place before the navigation component starts reading them.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxsaRa.Navigation 
{
    /// <summary>
    /// Assigns the keyboard and mouse input actions to the PluraView navigation component.
    /// </summary>
	public class NavigationPluraViewInputAssignment : MonoBehaviour
	{
        #region PRIVATE_MEMBERS
        private NavigationPluraView nav;
        #endregion

        #region UNITY_INSPECTOR
        #endregion


        #region UNITY_MONO_BEHAVIOUR
        private void Awake()
        {
            // If that component is missing, nothing is assigned and this helper stays attached.
            this.nav = GetComponent<NavigationPluraView>();

            if (this.nav != null)
            {
                AssignInput();
            }
        }
        #endregion

        #region PRIVATE_METHODS
        private void AssignInput()
        {
            // These are the same action names the keyboard and mouse assignment uses, so both
            // navigation components share one set of actions. Renaming an action means changing
            // both lists.
            this.nav.navigationResetKeyIA = new InputActionProperty(InputManager.instance.GetInputActionReference("NavigationResetKey"));
            this.nav.horizonAlignmentKeyIA = new InputActionProperty(InputManager.instance.GetInputActionReference("HorizonAlignmentKey"));
            this.nav.rotationModeKeyIA = new InputActionProperty(InputManager.instance.GetInputActionReference("RotationModeKey"));
            this.nav.mouseScreenSpacePosIA = new InputActionProperty(InputManager.instance.GetInputActionReference("MouseScreenSpacePos"));
            this.nav.mouseDeltaIA = new InputActionProperty(InputManager.instance.GetInputActionReference("MouseDelta"));
            this.nav.mouseScrollIA = new InputActionProperty(InputManager.instance.GetInputActionReference("MouseScroll"));
            this.nav.mouseButtonLeftIA = new InputActionProperty(InputManager.instance.GetInputActionReference("MouseButtonLeft"));
            this.nav.mouseButtonMiddleIA = new InputActionProperty(InputManager.instance.GetInputActionReference("MouseButtonMiddle"));
            this.nav.mouseButtonRightIA = new InputActionProperty(InputManager.instance.GetInputActionReference("MouseButtonRight"));
            this.nav.translate3DIA = new InputActionProperty(InputManager.instance.GetInputActionReference("Translate3D"));
            this.nav.rotate3DIA = new InputActionProperty(InputManager.instance.GetInputActionReference("Rotate3D"));
            this.nav.scaleIA = new InputActionProperty(InputManager.instance.GetInputActionReference("Scale"));
            this.nav.sprintModeKeyIA = new InputActionProperty(InputManager.instance.GetInputActionReference("SprintModeKey"));
            this.nav.teleportKeyIA = new InputActionProperty(InputManager.instance.GetInputActionReference("TeleportKey"));
            // The field is alternativeModeIA, but the action it gets is named
            // AlternativeSteeringModeKey.
            this.nav.alternativeModeIA = new InputActionProperty(InputManager.instance.GetInputActionReference("AlternativeSteeringModeKey"));

		    // Only this helper is destroyed, after the current frame; the assigned actions stay on
		    // the navigation component.
		    Object.Destroy(this);
        }
        #endregion

        #region PUBLIC_METHODS
        #endregion
	}
}
