/*
 * Logs the user in through the Database component vr4muser, choosing credentials at startup from
 * inspector fields, command-line arguments, a deep-link token, an encrypted credentials file or a
 * demo account. Start resolves the file path and the REST base first, then either logs in quietly
 * with known credentials or falls back to TryAutomaticLogin. Every login path ends in
 * performLogin. That callback saves encrypted credentials after a successful password login, shows
 * or hides the login menu for the device type, raises the feedback and login events, and notifies
 * ApplicationManager. Logout's callback deletes the saved file, so the next start no longer logs
 * in from it.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using System.IO;
using IxsaRa.Database;
using IxsaRa.Utility;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{

    public class LoginManager : MonoBehaviour
    {
        /// <summary>
        /// Can be preset in the inspector; Start falls back to the -email and -pwd arguments only
        /// when these are blank.
        /// </summary>
        [SerializeField]
        private string email                           = "";
        [SerializeField]
        private string password                        = "";
        public GameObject loginMenuScreenspace;
        public GameObject loginMenuWorldspace;
        private string demoEmail = "demo@demo-login.example";
        private string demoPassword = "DEMO_PASSWORD_PLACEHOLDER";
        public Database.Database vr4muser;
        /// <summary>
        /// Set in Start. TryAutomaticLogin, performLogin and performLogout all read it, so they
        /// depend on Start having run.
        /// </summary>
        private string loginCredentialsFilePath;
        /// <summary>
        /// Credentials of the login in progress. Token logins do not set them.
        /// </summary>
        private string currentUserEmail = null;
        private string currentUserPassword = null;

        public static LoginManager instance { get; private set; }

        // Kinds of feedbackMessageEvent: 0 while a login runs (the menu locks its buttons), 1 when it failed.
        public enum FeedbackMessageTypes { success = 0, failure = 1 }

        public UnityEvent<string> emailChangedEvent                    = new UnityEvent<string>();
        public UnityEvent<string> passwordChangedEvent                 = new UnityEvent<string>();
        /// <summary>
        /// The first argument carries FeedbackMessageTypes values as ints.
        /// </summary>
        public UnityEvent<int, string> feedbackMessageEvent            = new UnityEvent<int, string>();

        /// <summary>
        /// Raised with true after a successful login, and with false when no automatic login is
        /// possible or after a logout.
        /// </summary>
        public UnityEvent<bool> isLoggedIn                             = new UnityEvent<bool>();

        [Serializable]
        public class UserCredentialsEncrypted
        {
            /// <summary>
            /// Holds Cryptography.Encrypt output; JsonUtility writes these public fields to the
            /// credentials file and reads them back.
            /// </summary>
            public string userEmail                 = "";
            public string userPassword              = "";
        }



        void Awake()
        {
            // with this, instance is set before other objects invoke OnDisable()
            if (instance != null && instance != this)
            {
                // Removes only the duplicate component.
                Destroy(this);
                return;
            }
            instance = this;
        }

        private void OnEnable()
        {
            
        }

        void Start()
        {
            // The folder is created first because File.WriteAllText in performLogin does not
            // create missing directories.
            string configPath = Path.Combine(Application.persistentDataPath, "configs");
            if (!Directory.Exists(configPath))
            {
                Directory.CreateDirectory(configPath);
            }
            loginCredentialsFilePath = Path.Combine(Application.persistentDataPath, "configs/login_credentials.json");

            // Runs before any login call, so the first request already uses the overriding REST
            // base.
            CheckAndApplyRestApiFromCommandLineParameters();

            // try to get email and password from the command line as well
            if (string.IsNullOrWhiteSpace(email))
            {
                email = GetLoginEmailByCommandLineArgument();
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                password = GetLoginPasswordByCommandLineArgument();
            }

            EnableLoginMenu(true);
           
            // If either value is missing, startup goes through TryAutomaticLogin. With both
            // present, the quiet login hides the menu just shown and sends no feedback message.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                TryAutomaticLogin();
            } 
            else if (!string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(password))
            {
                currentUserEmail = email;
                currentUserPassword = password;
                LoginQuiet();
            }
        }

        private void EnableLoginMenu(bool flag)
        {
            // Device types not listed here, such as META_QUEST_BROWSER, match no case and leave
            // both menus unchanged.
            ViewingSetup.DeviceType deviceType = IxsaRa.ViewingSetupModule.ViewingSetupManager.instance.GetViewingSetup().deviceType;
            switch (deviceType)
            {
                case ViewingSetup.DeviceType.COMPUTER:
                case ViewingSetup.DeviceType.MOBILE:
                case ViewingSetup.DeviceType.UNKNOWN:
                case ViewingSetup.DeviceType.YOUR_PLATFORM_HERE:
                    loginMenuScreenspace.SetActive(flag);
                    break;
                case ViewingSetup.DeviceType.META_QUEST:
                case ViewingSetup.DeviceType.GENERIC_VR_GLASSES:
                    loginMenuWorldspace.SetActive(flag);
                    break;
            }
        }

        /// <summary>
        /// Redirects the default host when the commandline parameter -restApiBase is given
        /// </summary>
        private void CheckAndApplyRestApiFromCommandLineParameters()
        {
            string commandlineBase = "";
            string[] commandLineArgs = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < commandLineArgs.Length; i++)
            {
                // The loop keeps going, so the last -restApiBase wins: "-restApiBase A
                // -restApiBase B" uses B. A flag with no following value is ignored.
                if (commandLineArgs[i] == "-restApiBase" && (i + 1) < commandLineArgs.Length)
                {
                    commandlineBase = commandLineArgs[i + 1];
                }
            }

            if (commandlineBase != "")
            {
                vr4muser.restApiBase = commandlineBase;
            }
        }

        public string GetLoginEmailByCommandLineArgument()
        {
            string[] commandLineArgs = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < commandLineArgs.Length; i++)
            {
                // Returns the first match, or null when the flag is absent; the IsNullOrWhiteSpace
                // checks in Start treat null as blank.
                if (commandLineArgs[i] == "-email" && (i + 1) < commandLineArgs.Length)
                {
                    return commandLineArgs[i+1];
                }
            }
            return null;
        }

        public string GetLoginPasswordByCommandLineArgument()
        {
            string[] commandLineArgs = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < commandLineArgs.Length; i++)
            {
                if (commandLineArgs[i] == "-pwd" && (i + 1) < commandLineArgs.Length)
                {
                    return commandLineArgs[i + 1];
                }
            }
            return null;
        }

        private void TryAutomaticLogin()
        {
            // Priority order: the deep-link token first, then the saved credentials file, then the
            // demo account when a deep-link autostart asked for it. Otherwise the method reports
            // not logged in and the menu stays shown.
            if (DeepLinkingManager.Instance.authToken != null && DeepLinkingManager.Instance.authToken != "")
            {
                string token = DeepLinkingManager.Instance.authToken;
                Debug.Log("Logging in with auth token as given by deeplink");
                EnableLoginMenu(false);
                LoginWithToken(token);
            }
            else if (File.Exists(loginCredentialsFilePath))
            {
                string userCredentialsJson = File.ReadAllText(loginCredentialsFilePath);
                UserCredentialsEncrypted loginCredentials = JsonUtility.FromJson<UserCredentialsEncrypted>(userCredentialsJson);
                
                Cryptography m_crypto = new Cryptography();

                // The decrypted values go into the current fields, so a successful login rewrites
                // the file with them.
                currentUserEmail = m_crypto.Decrypt(loginCredentials.userEmail);
                currentUserPassword = m_crypto.Decrypt(loginCredentials.userPassword);

                feedbackMessageEvent.Invoke(0, "Performing Auto Login ...");
                EnableLoginMenu(false);
                vr4muser.Login(currentUserEmail, currentUserPassword, performLogin);
            }
            else if (DeepLinkingManager.Instance.deepLinkAutostartPendingFlag && DeepLinkingManager.Instance.useDemoLogin)
            {
                Debug.Log("Logging in with demo account as requested by deeplink");
                EnableLoginMenu(false);
                DemoLogin();
            }
            else
            {
                isLoggedIn.Invoke(false);
            }
        }

        public void SetEmail(string newEmail)
        {
            email = newEmail;
            emailChangedEvent.Invoke(email);
        }

        public void SetPassword(string newPassword)
        {
            password = newPassword;
            passwordChangedEvent.Invoke(password);
        }

        public void Login()
        {
            // Uses the values last given through SetEmail and SetPassword. If either is blank, no
            // request is sent and a failure message is shown instead.
            currentUserEmail = email;
            currentUserPassword = password;
            if (!string.IsNullOrWhiteSpace(currentUserEmail) && !string.IsNullOrWhiteSpace(currentUserPassword))
            {
                feedbackMessageEvent.Invoke(0, "Performing Login ...");
                vr4muser.Login(currentUserEmail, currentUserPassword, performLogin);
            }
            else
            {
                feedbackMessageEvent.Invoke(1, "Email or Password missing!");
            }
        }


        public void DemoLogin()
        {
            currentUserEmail = demoEmail;
            currentUserPassword = demoPassword;
            // When vr4muser is unassigned, nothing happens, not even a message.
            if (null != vr4muser && !string.IsNullOrWhiteSpace(currentUserEmail) && !string.IsNullOrWhiteSpace(currentUserPassword))
            {
                feedbackMessageEvent.Invoke(0, "Performing Demo Login ...");
                vr4muser.Login(currentUserEmail, currentUserPassword, performLogin);
            }
        }

        public void LoginWithToken(string token)
        {
            if (null != vr4muser && !string.IsNullOrWhiteSpace(token))
            {
                feedbackMessageEvent.Invoke(0, "Performing Token Login ...");
                vr4muser.LoginWithToken(token, performLogin);
            }
            else 
            {
                Debug.LogWarning("Not logged in, no token given or no User setup!");
            }
        }

        public void LoginQuiet()
        {
            // Relies on currentUserEmail and currentUserPassword already being set, as Start does
            // before calling this.
            EnableLoginMenu(false);
            vr4muser.Login(currentUserEmail, currentUserPassword, performLogin);
        }


        [ContextMenu("Logout")]
        public void Logout()
        {
            // When the database reports no active login, no request is sent and no callback runs.
            if (vr4muser.IsLoggedIn())
            {
                vr4muser.Logout(performLogout);
            }
        }


        private void performLogin(bool result, string errorMessage)
        {
            if (result)
            {
                // Only a login that set both fields writes the file. The credentials are encrypted
                // before JsonUtility serialises them, and the result replaces any earlier file.
                if (currentUserEmail != null && currentUserPassword != null)
                {
                    UserCredentialsEncrypted loginCredentials = new UserCredentialsEncrypted();
                    Cryptography m_crypto = new Cryptography();
                    loginCredentials.userEmail = m_crypto.Encrypt(currentUserEmail);
                    loginCredentials.userPassword = m_crypto.Encrypt(currentUserPassword);

                    string userCredentialsJson = JsonUtility.ToJson(loginCredentials);
                    File.WriteAllText(loginCredentialsFilePath, userCredentialsJson);
                }

                // Type 0 with empty text clears the running message and marks the login as
                // finished.
                feedbackMessageEvent.Invoke(0, "");
                isLoggedIn.Invoke(true);
                EnableLoginMenu(false);
            }
            else
            {
                // On failure the menu is shown again so the user can retry.
                EnableLoginMenu(true);
                Debug.LogWarning("Login failed! " + errorMessage);
                feedbackMessageEvent.Invoke(1, "Login failed! " + errorMessage);

            }

            // ApplicationManager is notified with the result on both branches.
            ApplicationManager.instance.OnIsLoggedInEvent(result);
        }

        private void performLogout(bool result, string errorMessage)
        {
            if (result)
            {
                // Deleting the file stops the next start from logging in with it automatically. A
                // failed logout only logs, and keeps both the file and the login state.
                File.Delete(loginCredentialsFilePath);
                isLoggedIn.Invoke(false);
                ApplicationManager.instance.OnIsLoggedOutEvent(result);
            }
            else
            {
                Debug.Log("Logout for email " + currentUserEmail + " failed! " + errorMessage);
            }
        }
    }
}
