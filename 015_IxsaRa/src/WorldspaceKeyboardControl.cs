using UnityEngine;
using TMPro;

/// <summary>
/// Base for menus that send input-field selection to the shared world-space keyboard; subclasses
/// call OnInputFieldSelect.
/// </summary>
public class WorldspaceKeyboardControl : MonoBehaviour
{
    protected virtual void Awake()
    {

    }
    protected virtual void Start()
    {

    }
    protected virtual void Update()
    {

    }
    protected virtual void OnDestroy()
    {
        //if the object is destroy before the input is finished this
        //is a sign that the user wants to input the text another time
        //and not submitting it so we cancel all action.
        EnableWorldSpaceKeyboard(false);
    }

    /// <summary>
    /// Executed when an input field is selected. 
    /// </summary>
    public void OnInputFieldSelect(TMP_InputField inputField)
    {
        WorldSpaceKeyboard keyboard = WorldSpaceKeyboardManager.instance.GetWorldSpaceKeyboard();
        // The keyboard is enabled before it gets focus.
        EnableWorldSpaceKeyboard(true);
        EnableSystemKeyboard(inputField, false);

        keyboard.SetActiveFocus(inputField);

        GameObject cameraGO = IxsaRa.Core.UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0);
        // The keyboard is moved only when its position is outside the camera frustum or farther
        // than 1.2 × the camera's x scale. At scale 1, a keyboard 1.5 away is placed again at 0.8.
        if (!GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cameraGO.GetComponent<Camera>()), new Bounds(keyboard.transform.position, Vector3.zero)) || (keyboard.transform.position - cameraGO.transform.position).magnitude > 1.2f * cameraGO.transform.lossyScale.x)
        {
            keyboard.PlaceRelativeToObject(cameraGO, 0.8f);
        }
    }
    /// <summary>
    /// Access to the keyboard singleton allows to enable the keyboard from the subscriber
    /// </summary>
    /// <param name="flag"></param>
    public void EnableWorldSpaceKeyboard(bool flag)
    {
        WorldSpaceKeyboard keyboard = WorldSpaceKeyboardManager.instance.GetWorldSpaceKeyboard();
        if (keyboard != null)
        {
            keyboard.Enable(flag);
        }
    }
    /// <summary>
    /// Disables the system keyboard when the inputfield wants to use the worldspace keyboard
    /// </summary>
    /// <param name="_if"></param>
    /// <param name="flag"></param>
    public void EnableSystemKeyboard(TMP_InputField _if, bool flag)
    {
        // Hides the platform soft keyboard and mobile input box for this field.
        _if.shouldHideSoftKeyboard = true;
        _if.shouldHideMobileInput = true;
    }
}
