/*
 * Gives the left and right input adapters of the HMD navigation component on this GameObject their
 * controller actions, looked up by name from the InputManager singleton, and then removes itself.
 * Each side receives ten actions: five buttons, one tracking-state action and four values. Their
 * names differ only in Right or Left. Running in Awake puts the actions in place before the
 * navigation component reads them.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxsaRa.Navigation 
{
    /// <summary>
    /// Assigns the tracked controller input actions to the HMD navigation component.
    /// </summary>
	public class NavigationTrackedControllerHMDInputAssignment : MonoBehaviour
	{
        #region PRIVATE_MEMBERS
        private NavigationTrackedControllerHMD nav;
        #endregion

        #region UNITY_INSPECTOR
        #endregion


        #region UNITY_MONO_BEHAVIOUR
        private void Awake()
        {
            // If the component is missing, nothing is assigned and this helper stays attached.
            this.nav = GetComponent<NavigationTrackedControllerHMD>();

            if (this.nav != null)
            {
                AssignInput();
            }
        }
        #endregion

        #region PRIVATE_METHODS
        private void AssignInput()
        {
            // Both adapters must already exist at Awake, since only their action fields are
            // replaced here, not the adapters themselves.
            this.nav.rightInputAdapter.controllerButton0Action          = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightButton0"));
            this.nav.rightInputAdapter.controllerButton1Action          = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightButton1"));
            this.nav.rightInputAdapter.controllerButton2Action          = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightButton2"));
            this.nav.rightInputAdapter.controllerButton3Action          = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightButton3"));
            this.nav.rightInputAdapter.controllerButton4Action          = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightButton4"));
            // The numbered buttons 0 to 4 and values 0 to 3 map one-to-one onto fields with the
            // same number, and the tracking action sits between them.
            this.nav.rightInputAdapter.controllerIsTrackedAction        = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightIsTracked"));
            this.nav.rightInputAdapter.controllerValue0Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightValue0"));
            this.nav.rightInputAdapter.controllerValue1Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightValue1"));
            this.nav.rightInputAdapter.controllerValue2Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightValue2"));
            this.nav.rightInputAdapter.controllerValue3Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerRightValue3"));

            // The left side mirrors the right field for field. A Right name placed here would
            // drive the left adapter from the right controller.
            this.nav.leftInputAdapter.controllerButton0Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftButton0"));
            this.nav.leftInputAdapter.controllerButton1Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftButton1"));
            this.nav.leftInputAdapter.controllerButton2Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftButton2"));
            this.nav.leftInputAdapter.controllerButton3Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftButton3"));
            this.nav.leftInputAdapter.controllerButton4Action           = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftButton4"));
            this.nav.leftInputAdapter.controllerIsTrackedAction         = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftIsTracked"));
            this.nav.leftInputAdapter.controllerValue0Action            = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftValue0"));
            this.nav.leftInputAdapter.controllerValue1Action            = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftValue1"));
            this.nav.leftInputAdapter.controllerValue2Action            = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftValue2"));
            this.nav.leftInputAdapter.controllerValue3Action            = new InputActionProperty(InputManager.instance.GetInputActionReference("ControllerLeftValue3"));

		    // Only this helper is destroyed, after the current frame; both adapters keep the
		    // assigned actions.
		    Object.Destroy(this);
        }
        #endregion

        #region PUBLIC_METHODS
        #endregion
	}
}
