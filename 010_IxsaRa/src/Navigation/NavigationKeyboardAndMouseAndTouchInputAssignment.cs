/*
 * Wires the navigation component on the same GameObject to named input actions from InputManager,
 * then removes itself. Awake looks up the component. Only if it is found does Awake assign every
 * action field by name and destroy this component. With no component found, nothing is assigned
 * and this component stays.
 */
using UnityEngine;

namespace IxsaRa.Navigation
{
    public class NavigationKeyboardAndMouseAndTouchInputAssignment : MonoBehaviour
    {
        private NavigationKeyboardAndMouseAndTouch nav;

        /// <summary>
        /// Runs in Awake, so the fields are filled before Start runs on this object.
        /// </summary>
        void Awake()
        {
            nav = GetComponent<NavigationKeyboardAndMouseAndTouch>();
            if (nav != null)
            {
                AssignInput();
            }
        }

        /// <summary>
        /// Each field gets a new InputActionProperty built from the reference InputManager.instance
        /// returns for an action name. The names are the only link to the action setup, and two
        /// differ from their field names: alternativeModeIA uses AlternativeSteeringModeKey and
        /// toggleGroundfollowingIA uses GroundfollowingToggle.
        /// </summary>
        void AssignInput()
        {
            nav.navigationResetKeyIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("NavigationResetKey"));
            nav.horizonAlignmentKeyIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("HorizonAlignmentKey"));
            nav.rotationModeKeyIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("RotationModeKey"));
            nav.mouseScreenSpacePosIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("MouseScreenSpacePos"));
            nav.mouseDeltaIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("MouseDelta"));
            nav.mouseScrollIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("MouseScroll"));
            nav.mouseButtonLeftIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("MouseButtonLeft"));
            nav.mouseButtonMiddleIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("MouseButtonMiddle"));
            nav.mouseButtonRightIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("MouseButtonRight"));
            nav.translate3DIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("Translate3D"));
            nav.rotate3DIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("Rotate3D"));
            nav.scaleIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("Scale"));
            nav.sprintModeKeyIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("SprintModeKey"));
            nav.teleportKeyIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("TeleportKey"));
            nav.alternativeModeIA= new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("AlternativeSteeringModeKey"));
            nav.toggleGroundfollowingIA = new UnityEngine.InputSystem.InputActionProperty(InputManager.instance.GetInputActionReference("GroundfollowingToggle"));

            // Destroying only this component, not the GameObject, leaves the navigation component
            // and its newly assigned actions in place.
            Destroy(this);
        }
    }
}
