/*
 * Drives a login form that hands the email and password to the login manager and reflects the
 * manager's state back into the fields. On each enable it resolves missing references by child
 * name, clears the feedback text, wires the buttons and manager events, applies the stored
 * password masking and makes the login buttons clickable. Feedback events colour the message,
 * locking the buttons after success and unlocking them after failure. A logged-in event hides the
 * form together with its background panel.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using IxsaRa.Core;
using IxsaRa.Utility;

public class LoginMenu : MonoBehaviour
{
    [Header("UI Elements")]
    [SerializeField]
    private TMP_InputField inputField_Email;
    [SerializeField]
    private TMP_InputField inputField_Password;
    [SerializeField]
    private Button button_ShowPassword;
    [SerializeField]
    private Button button_HidePassword;
    [SerializeField]
    private Button button_Login;
    [SerializeField]
    private Button button_DemoLogin;
    [SerializeField]
    private TMP_Text feedbackMessageText;

    [SerializeField]
    private GameObject panel_Background;

    /// <summary>
    /// Keeps the last masking choice, so a re-enabled form shows or hides the password as it was
    /// left.
    /// </summary>
    [SerializeField]
    private bool hidePasswordInputFieldFlag = true;

    void OnEnable()
    {
        //To add this gameobject to the refix-check-list
        ApplicationManager.instance.StartGameObject(gameObject);

        AssignUIElements();
        UpdateFeedbackMessageText(0, "");
        AssignUIEventListener();
        AssignLoginManagerListener();
        CoverPasswordInputField(hidePasswordInputFieldFlag);
        ButtonInteractable(true);
    }
    private void OnDisable()
    {
        RemoveLoginManagerListener();

    }

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// References assigned in the Inspector are kept, and only null ones are looked up by child
    /// name. Nothing is resolved when the login manager is absent.
    /// </summary>
    void AssignUIElements()
    {
        if (LoginManager.instance == null)
        {
            Debug.Log("Login manager not initialized");
            return;
        }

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

        if (feedbackMessageText == null)
        {
            feedbackMessageText = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Text_Feedback").GetComponent<TMP_Text>();
        }
        if (button_ShowPassword == null)
        {
            button_ShowPassword = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Button_ShowPassword").GetComponent<Button>();
        }
        if (button_HidePassword == null)
        {
            button_HidePassword = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Button_HidePassword").GetComponent<Button>();
        }
        if (panel_Background == null)
        {
            panel_Background = IxsaRa.Utility.Utility.FindRecursive(gameObject, "Panel_Background");
        }
    }
    void AssignUIEventListener()
    {
        if (LoginManager.instance == null)
        {
            Debug.Log("Login manager not initialized");
            return;
        }

        // Removing before adding keeps a single copy of each handler, even though OnEnable runs
        // this on every enable.
        button_Login.onClick.RemoveListener(OnClickLoginButton);
        // Demo login goes straight to the manager without copying the typed fields, unlike
        // OnClickLoginButton.
        button_DemoLogin.onClick.RemoveListener(LoginManager.instance.DemoLogin);
        button_ShowPassword.onClick.RemoveListener(ShowPassword);
        button_HidePassword.onClick.RemoveListener(HidePassword);

        button_Login.onClick.AddListener(OnClickLoginButton);
        button_DemoLogin.onClick.AddListener(LoginManager.instance.DemoLogin);

        button_ShowPassword.onClick.AddListener(ShowPassword);

        button_HidePassword.onClick.AddListener(HidePassword);
    }
    void ShowPassword()
    {
        CoverPasswordInputField(false);
    }
    void HidePassword()
    {
        CoverPasswordInputField(true);
    }
    void AssignLoginManagerListener()
    {
        if (LoginManager.instance == null)
        {
            Debug.Log("Login manager not initialized");
            return;
        }

        // Credential changes made on the manager side are pushed back into the input fields.
        LoginManager.instance.emailChangedEvent.AddListener(UpdateEmailText);
        LoginManager.instance.passwordChangedEvent.AddListener(UpdatePasswordText);
        LoginManager.instance.feedbackMessageEvent.AddListener(UpdateFeedbackMessageText);
        // The logged-in event drives SetInactive, which hides this form when it receives true.
        LoginManager.instance.isLoggedIn.AddListener(SetInactive);
    }
    void RemoveLoginManagerListener()
    {
        if (LoginManager.instance == null)
        {
            Debug.Log("Login manager not initialized");
            return;
        }

        LoginManager.instance.emailChangedEvent.RemoveListener(UpdateEmailText);
        LoginManager.instance.passwordChangedEvent.RemoveListener(UpdatePasswordText);
        LoginManager.instance.feedbackMessageEvent.RemoveListener(UpdateFeedbackMessageText);
    }

    void UpdateEmailText(string newEmail)
    {
        inputField_Email.text = newEmail;
    }
    void UpdatePasswordText(string newPassword)
    {
        inputField_Password.text = newPassword;
    }

    /// <summary>
    /// type is compared against the manager's feedback enum. Any other value leaves the colour and
    /// button state unchanged and only replaces the text. Example: a failure message turns red and
    /// re-enables both login buttons so the user can retry.
    /// </summary>
    void UpdateFeedbackMessageText(int type, string text)
    {
        if (type == (int)LoginManager.FeedbackMessageTypes.success)
        {
            feedbackMessageText.color = Color.green;
            // Locks both login buttons so a successful login cannot be submitted again.
            ButtonInteractable(false);
        }
        if (type == (int)LoginManager.FeedbackMessageTypes.failure)
        {
            feedbackMessageText.color = Color.red;
            ButtonInteractable(true);
        }
        feedbackMessageText.text = text;
    }


    /// <summary>
    /// When login is true, this hides the form and background. When it is false, it clears both
    /// fields first and shows them again, so a logout presents an empty form.
    /// </summary>
    void SetInactive(bool login)
    {
        if (!login)
        {
            inputField_Email.text = "";
            inputField_Password.text = "";
        }
        this.gameObject.SetActive(!login);
        panel_Background.SetActive(!login);
    }

    /// <summary>
    /// Copies the current field text into the manager before Login, so the request uses what is
    /// typed now.
    /// </summary>
    void OnClickLoginButton()
    {
        LoginManager.instance.SetEmail(inputField_Email.text);
        LoginManager.instance.SetPassword(inputField_Password.text);
        LoginManager.instance.Login();
    }

    /// <summary>
    /// true masks the text and offers the show button; false reveals it and offers the hide button.
    /// Either way, exactly one of the two buttons is visible.
    /// </summary>
    void CoverPasswordInputField(bool flag)
    {
        hidePasswordInputFieldFlag = flag;

        if (flag)
        {
            button_ShowPassword.gameObject.SetActive(true);
            button_HidePassword.gameObject.SetActive(false);
            inputField_Password.contentType = TMP_InputField.ContentType.Password;
        }
        else
        {
            button_ShowPassword.gameObject.SetActive(false);
            button_HidePassword.gameObject.SetActive(true);
            inputField_Password.contentType = TMP_InputField.ContentType.Standard;
        }
        // Redraws the label so the existing text switches masking immediately instead of on the
        // next edit.
        inputField_Password.ForceLabelUpdate();
    }
    void ButtonInteractable(bool interactable)
    {
        button_Login.interactable = interactable;
        button_DemoLogin.interactable = interactable;
    }

}
