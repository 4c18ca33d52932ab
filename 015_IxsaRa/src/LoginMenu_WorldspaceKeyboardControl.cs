/*
 * Connects the login form to the shared world-space keyboard. Selecting the email or password
 * field opens the keyboard focused on that field, and clicking either login button hides it.
 * References left empty in the Inspector are found by the same child names LoginMenu uses.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LoginMenu_WorldspaceKeyboardControl : WorldspaceKeyboardControl
{
    [SerializeField]
    private TMP_InputField inputField_Email;
    [SerializeField]
    private TMP_InputField inputField_Password;

    [SerializeField]
    private Button button_Login;

    [SerializeField]
    private Button button_DemoLogin;

    protected override void Awake()
    {
        base.Awake();

        if (inputField_Email == null)
        {
            inputField_Email = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Inputfield_Email").GetComponent<TMP_InputField>();
        }
        if (inputField_Password == null)
        {
            inputField_Password = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Inputfield_Password").GetComponent<TMP_InputField>();
        }
        if (button_Login == null)
        {
            button_Login = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Button_Login").GetComponent<Button>();
        }
        if (button_DemoLogin == null)
        {
            button_DemoLogin = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Button_LoginWithDemoCredentials").GetComponent<Button>();
        }

        // Closes the keyboard as soon as a login is submitted, whether with typed or demo
        // credentials.
        button_Login.onClick.AddListener(() =>
        {
            WorldSpaceKeyboardManager.instance.GetWorldSpaceKeyboard().Enable(false);
        });

        button_DemoLogin.onClick.AddListener(() =>
        {
            WorldSpaceKeyboardManager.instance.GetWorldSpaceKeyboard().Enable(false);
        });


        // OnInputFieldSelect hides the device soft keyboard for the field and gives the field
        // keyboard focus. It also moves the keyboard in front of the camera when the keyboard is
        // out of view or too far away.
        inputField_Email.onSelect.AddListener(
            (a) =>
            {
                OnInputFieldSelect(inputField_Email);
            }
        );

        inputField_Password.onSelect.AddListener(
            (a) =>
            {
                OnInputFieldSelect(inputField_Password);
            }
        );
    }
}
