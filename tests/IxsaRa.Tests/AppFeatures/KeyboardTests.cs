/*
 * Runs the app to the lobby and builds headset menus whose input fields open the shared
 * world-space keyboard. The first test checks that a login field focuses the keyboard and places
 * it ahead of camera 0. It must be placed again only once the camera has turned away, and Login or
 * the keyboard's close button must hide it. The second checks that lobby and task editor fields
 * share that same keyboard and that starting the session hides it.
 */
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The world-space keyboard of headset menus, in the running app (lobby).</summary>
    [Collection("Engine")]
    public class KeyboardTests
    {
        /// <summary>
        /// Each test gets its own host, disposed by the caller's using; an EventSystem is added
        /// only if none exists, since Select goes through EventSystem.current.
        /// </summary>
        static AppStartHost InLobbyWithKeyboard()
        {
            var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            if (EventSystem.current == null) new GameObject("EventSystem").AddComponent<EventSystem>();
            return host;
        }

        static TMP_InputField Field(GameObject menu, string name) => menu.Child(name).AddComponent<TMP_InputField>();

        [Fact]
        public void LoginFieldsOpenTheKeyboardAheadOfTheCameraAndLoginClosesIt()
        {
            using var host = InLobbyWithKeyboard();
            GameObject menu = SceneFields.InactiveRoot("LoginMenuWorldspace_HMD");
            TMP_InputField email = Field(menu, "Inputfield_Email"), password = Field(menu, "Inputfield_Password");
            Button login = menu.Child("Button_Login").AddComponent<Button>();
            menu.Child("Button_LoginWithDemoCredentials").AddComponent<Button>();
            // The login control is given no field references, so it has to find the email and
            // password fields under the menu.
            menu.AddComponent<LoginMenu_WorldspaceKeyboardControl>();
            menu.SetActive(true);
            Transform cam = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).transform;

            email.Select();
            WorldSpaceKeyboard keyboard = WorldSpaceKeyboardManager.instance.GetWorldSpaceKeyboard();
            Assert.True(keyboard.gameObject.activeSelf);
            Assert.Same(email, keyboard.GetComponentInChildren<OnScreenKeyboard>().activeFocus);
            // The field hides the platform's soft keyboard and mobile input, so only the
            // world-space keyboard appears.
            Assert.True(email.shouldHideSoftKeyboard && email.shouldHideMobileInput);
            // The distance scales with the camera: at unit scale it is 0.8 along its forward. The
            // 1e-4 tolerance allows for float error.
            Vector3 placed = cam.position + cam.forward * 0.8f * cam.lossyScale.x;
            Assert.True((keyboard.transform.position - placed).magnitude < 1e-4f);

            cam.Rotate(0, 10, 0); // still in view: the keyboard stays where it is
            password.Select();
            Assert.Same(password, keyboard.GetComponentInChildren<OnScreenKeyboard>().activeFocus);
            Assert.True((keyboard.transform.position - placed).magnitude < 1e-4f);
            cam.Rotate(0, 170, 0); // turned away: placed again ahead
            email.Select();
            // After 180 degrees in total the old spot is behind the camera, so the keyboard moves
            // to 0.8 ahead of the new forward.
            Assert.True((keyboard.transform.position - (cam.position + cam.forward * 0.8f * cam.lossyScale.x)).magnitude < 1e-4f);

            login.onClick.Invoke();
            Assert.False(keyboard.gameObject.activeSelf);
            password.Select();
            Assert.True(keyboard.gameObject.activeSelf);
            UnityEngine.StandIn.Player.Step(AppStartHost.Dt); // its key sounds hook up on its first frame
            keyboard.transform.Find("Button_close").GetComponent<Button>().onClick.Invoke();
            Assert.False(keyboard.gameObject.activeSelf);
            Assert.True(keyboard.GetComponent<AudioSource>().isPlaying); // the key click
        }

        [Fact]
        public void LobbyAndTaskEditorFieldsUseTheKeyboardAndStartingTheSessionClosesIt()
        {
            using var host = InLobbyWithKeyboard();
            GameObject lobby = SceneFields.InactiveRoot("LobbyMenuWorldspace_HMD");
            TMP_InputField session = Field(lobby, "InputField_SessionName");
            // The lobby control gets the app's own Start button and its field list through With.
            lobby.AddComponent<LobbyMenu_WorldspaceKeyboardControl>()
                .With("startSessionButton", host.Scene.StartButton).With("inputFields", new System.Collections.Generic.List<TMP_InputField> { session });
            lobby.SetActive(true);
            GameObject tasks = SceneFields.InactiveRoot("TaskEditor");
            TMP_InputField taskName = Field(tasks, "InputField_TaskName");
            tasks.AddComponent<TaskEditor_WorldspaceKetboardControl>().With("inputFields", new System.Collections.Generic.List<TMP_InputField> { taskName });
            tasks.SetActive(true); // a desktop user: its fields open the keyboard too

            taskName.Select();
            WorldSpaceKeyboard keyboard = WorldSpaceKeyboardManager.instance.GetWorldSpaceKeyboard();
            Assert.Same(taskName, keyboard.GetComponentInChildren<OnScreenKeyboard>().activeFocus);
            // A lobby field takes the focus of the same keyboard away from the task field.
            session.Select();
            Assert.Same(session, keyboard.GetComponentInChildren<OnScreenKeyboard>().activeFocus);
            Assert.True(keyboard.gameObject.activeSelf);

            host.StartSessionInHall(); // the lobby's Start button
            Assert.False(keyboard.gameObject.activeSelf);
        }
    }
}
