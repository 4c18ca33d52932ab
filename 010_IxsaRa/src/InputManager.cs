using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System.ComponentModel;

/// <summary>
/// Handles input actions...
/// </summary>
public class InputManager : MonoBehaviour
{
    [SerializeField]
    private InputActionAsset ixsaraIA = null;
    [SerializeField]
    private List<InputActionAsset> inputActions = new List<InputActionAsset>();

    public static InputManager instance { get; private set; }
    private void Awake()
    {
        if (instance != null && instance != this)
        {
            // Destroy(this) removes only this component, not its GameObject; the early return
            // keeps a duplicate from overwriting instance or re-enabling the maps.
            Destroy(this);
            return;
        }

        // Singleton mode implementation.
        instance = this;

        ixsaraIA.FindActionMap("General").Enable(); //turned on by CanvasDevice
        
        //without hmd enabled, string will refer to first input corresponding
        //to the action when fetching references
        ixsaraIA.FindActionMap("HMD").Enable(); 
    }

    /// <summary>
    /// Search known InputActionAsset assets using identifier (such as 
    /// "<Mouse>/leftButton") to fetch an InputActionReference for use  
    /// where actions are declared rather than requiring the creation of 
    /// unique assets containing individual actions.
    /// </summary>
    /// <param name="actionNameOrId"></param>
    /// <returns></returns>
    public InputActionReference GetInputActionReference(string actionNameOrId)
    {
        InputActionReference retval = null;

        foreach (InputActionAsset iaa in inputActions)
        {
            // Assets are searched in list order, so when two assets define the same name or id,
            // the first asset wins.
            if(iaa.FindAction(actionNameOrId) != null)
            {
                retval = InputActionReference.Create(iaa.FindAction(actionNameOrId));
                return retval;
            }
        }

        // Null when no asset in the list has a match, including when the list is empty; callers
        // must check.
        return retval;
    }
}

[DisplayName("NoAltKeyPress")]
public class NoAltKeyPressInteraction : IInputInteraction
{
    public void Process(ref InputInteractionContext context) 
    {
        Debug.Log("Process: " + Time.frameCount + " | " + 
            Keyboard.current.leftAltKey.isPressed + " | " + 
            context.control.IsPressed(0));

        // Either Alt key cancels the action, even when the bound control is pressed.
        if (Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed)
        {
            context.Canceled();

            Debug.Log("ALT " + Time.frameCount + " | " + context.phase.ToString());
        }
        else
        {
            // With no Alt held and the control released, no phase change is made, so the action
            // stays where it was.
            if (context.control.IsPressed())
                context.Performed();
        }
    }

    public void Reset() { }
}
