/*
 * Tests the application shell's UI components, each assembled by hand. A hidden node is built,
 * components are added and private fields are filled by name with Set. The node is then activated,
 * so the components' start-up sees the wiring in place. Most tests first enter the hall, because
 * the components depend on the running menu, POI, avatar, voice or network setup. The error popup
 * needs no host. POI seeding reuses PoiNavigationTests' SeedPois, Poi and Pose helpers.
 */
using System.Collections.Generic;
using System.Linq;
using IxsaRa.Core;
using IxsaRa.POI;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static IxsaRa.Tests.AppModules.PoiNavigationTests;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The application shell's panels (exit, error popup, microphone, camera flights) and the Dranenor button theme.</summary>
    [Collection("Engine")]
    public class AppShellUiTests : UiScene
    {
        /// <summary>
        /// Creates a button with an Image and a child TMP "Label": the parts that the styling and
        /// theme code colour.
        /// </summary>
        static Button NewButton(string name, Transform parent)
        {
            var go = Node(name, parent);
            go.AddComponent<Image>();
            Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            return go.AddComponent<Button>();
        }

        [Fact]
        public void EscapeOpensTheExitPanelInTheMenuStyleAndQuitOnlyActsWhileItIsOpen()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            // The EscapeKey action is enabled so the test can press it directly.
            var escape = host.Scene.Actions.FindAction("EscapeKey");
            escape.Enable();
            var menu = Node("ExitMenu");
            menu.SetActive(false);
            var panel = Node("Panel", menu.transform);
            panel.AddComponent<Image>();
            var quit = NewButton("QuitButton", panel.transform);
            NewButton("CancelButton", panel.transform);
            // ExitMenu is added while the node is inactive; it starts up on the next activation,
            // with the panel and buttons already present.
            menu.AddComponent<ExitMenu>();
            menu.SetActive(true);
            Frames(1);
            // The panel and the quit button take their colours from the menu manager's active menu
            // style.
            var style = MenuManager.instance.GetActiveMenuStyle();
            Assert.Equal(style.backgroundColor, panel.GetComponent<Image>().color);
            Assert.Equal(style.itemHighlightedColor, quit.colors.highlightedColor);
            Assert.False(panel.activeSelf);

            // While the panel is closed, clicking quit has no effect.
            quit.onClick.Invoke();
            Assert.False(Application.QuitRequested);
            escape.Press(); Frames(1); escape.Release();
            Assert.True(panel.activeSelf);
            panel.transform.Find("CancelButton").GetComponent<Button>().onClick.Invoke();
            Assert.False(panel.activeSelf);
            // This time there is no release: pressing alone reopens the panel, and quit now takes
            // effect.
            escape.Press(); Frames(1);
            quit.onClick.Invoke();
            Assert.True(Application.QuitRequested);
        }

        [Fact]
        public void EveryCopyOfTheErrorPopupShowsTheTextAndAnyCloseButtonClosesThemAll()
        {
            var go = new GameObject("ErrorPopup");
            go.SetActive(false);
            var popup = go.AddComponent<ErrorPopupUI>();
            // Two panels, with the text and close-button lists built in the same order, so index i
            // of each list belongs to panel i.
            var panels = new List<GameObject> { Node("DesktopPanel"), Node("HmdPanel") };
            Set(popup, "errorPanel", panels);
            Set(popup, "errorText", panels.Select(p => (TMP_Text)Node("Text", p.transform).AddComponent<TextMeshProUGUI>()).ToList());
            Set(popup, "closeButton", panels.Select(p => NewButton("Close", p.transform)).ToList());
            go.SetActive(true);
            Frames(1);
            Assert.All(panels, p => Assert.False(p.activeSelf));

            popup.UpdateErrorText("Room server unreachable");
            popup.OpenPanel(true);
            Assert.All(panels, p => Assert.True(p.activeSelf && p.GetComponentInChildren<TMP_Text>().text == "Room server unreachable"));
            // Closing through the second panel's button also closes the first.
            panels[1].GetComponentInChildren<Button>().onClick.Invoke();
            Assert.All(panels, p => Assert.False(p.activeSelf));
        }

        [Fact]
        public void CameraFlightPanelListsTheScenesPoisAndUnlocksItsEditButtonsWithTheEditToggle()
        {
            using var host = new AppStartHost();
            // Two POIs are seeded before the build, so the scene loads with both.
            SeedPois(host, Poi("Entrance", 0, Pose("Default", 1, 2)), Poi("Tank", 1, Pose("Default", 5, 5)));
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var canvas = Node("CameraControls");
            canvas.SetActive(false);
            var ui = canvas.AddComponent<CameraControlUI>();
            Set(ui, "canvas", canvas.AddComponent<Canvas>());
            var panel = Node("Panel", canvas.transform);
            ((RectTransform)panel.transform).sizeDelta = new Vector2(300, 120);
            Set(ui, "panel", panel);
            // Every button, toggle, text and dropdown field is assigned by name, before
            // activation.
            foreach (var b in new[] { "saveButton", "resetSpeedButton", "clearKeyframesButton", "deleteCurrentFrameButton", "addFrameButton", "prevFrameButton", "nextFrameButton", "showUIButton", "hideUIButton", "button_UploadToDB" })
                Set(ui, b, NewButton(b, panel.transform));
            foreach (var t in new[] { "enableUIToggle", "loopToggle" })
                Set(ui, t, Node(t, panel.transform).AddComponent<Toggle>());
            foreach (var t in new[] { "speedValue", "currentFrame", "counter" })
                Set(ui, t, Node(t, panel.transform).AddComponent<TextMeshProUGUI>());
            var from = Node("From", panel.transform).AddComponent<TMP_Dropdown>();
            var to = Node("To", panel.transform).AddComponent<TMP_Dropdown>();
            Set(ui, "dropdown_FromPOI", from);
            Set(ui, "dropdown_ToPOI", to);
            // The canvas is activated only after the scene has loaded and both POIs are active, so
            // the dropdowns are filled from them.
            host.StartSessionInHall();
            Assert.True(host.Until(() => host.SceneLoaded() && POIManager.instance.GetActivePOIs().Count == 2));
            canvas.SetActive(true);
            Frames(1);

            Assert.Equal(new[] { "Entrance", "Tank" }, to.options.Select(o => o.text));
            Assert.Equal("0", ((TMP_Text)panel.transform.Find("counter").GetComponent<TextMeshProUGUI>()).text);
            // A y of 120 equals the panel height set above, so the panel starts shifted away by
            // its own height; showing it brings y to 0.
            Assert.Equal(120f, ((RectTransform)panel.transform).anchoredPosition.y); // starts folded away
            panel.transform.Find("showUIButton").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(0f, ((RectTransform)panel.transform).anchoredPosition.y);
            var save = panel.transform.Find("saveButton").GetComponent<Button>();
            // Until edit mode is toggled on, the save button and the target dropdown stay locked.
            Assert.False(save.interactable || to.interactable);
            panel.transform.Find("enableUIToggle").GetComponent<Toggle>().isOn = true;
            Assert.True(save.interactable && to.interactable);

            // Index 1 is Tank. After the POI list is reversed, Tank is at index 0, and the
            // dropdown's value moves with it.
            to.value = 1;
            POIManager.instance.SetActivePOIs(POIManager.instance.GetActivePOIs().AsEnumerable().Reverse().ToList()); // the choice follows its POI
            Assert.Equal((0, "Tank"), (to.value, to.options[to.value].text));
        }

        [Fact]
        public void MicButtonCyclesVoiceOnMutedOffAndItsIconShowsTheState()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            Assert.True(host.Until(() => AvatarManager.instance.GetLocalAvatar() != null));
            // The voice peer is taken from the local avatar, so the test waits for that avatar
            // first.
            var peer = AvatarManager.instance.GetLocalAvatar().GetComponentInChildren<AudioPeer>(); // the local user's voice peer, on the avatar
            var canvas = Node("VoiceControls");
            canvas.SetActive(false);
            var ui = canvas.AddComponent<AudioControlUI>();
            var mic = NewButton("Mic", canvas.transform);
            Set(ui, "micButton", mic);
            Set(ui, "canvas", canvas.AddComponent<Canvas>());
            canvas.SetActive(true);
            // The icon depends on the peer and the web view messenger, so both must report ready.
            Assert.True(host.Until(() => peer.IsReady() && WebViewMessenger.Instance.isReady));
            // Waits two frames so the icon change has been applied before reading the sprite's
            // name.
            string Icon() { Frames(2); return mic.GetComponent<Image>().sprite.name; }
            Assert.Equal("unmute", Icon());

            Vuplex.WebView.Web.LastCreated.EmitMessage("{\"type\":\"vad\",\"message\":\"true\"}"); // the page hears the user speak
            // Hearing speech turns the idle icon green.
            Assert.Equal("unmute_green", Icon());
            mic.onClick.Invoke();
            Assert.Equal("mute", Icon());
            mic.onClick.Invoke();
            Assert.Equal("noSpeaker_wBG", Icon());
            mic.onClick.Invoke();
            // Three clicks cycle through mute, then the speaker-off state, then back to active,
            // with mute false again.
            Assert.Equal(("unmute_green", false), (Icon(), VoiceManager.instance.mute));
            ApplicationManager.instance.EnableGuiVisibility(false);
            // Hiding the app's GUI also disables this canvas.
            Assert.False(canvas.GetComponent<Canvas>().enabled);
        }

        [Fact]
        public void AnEditFormsIndicatorTurnsRedWhileTypingAndGreyOnSaveAndItsSettingsTabStartsClosed()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var form = Node("TaskForm");
            form.SetActive(false);
            form.AddComponent<Image>();
            var indicator = form.AddComponent<IndecatorColor>();
            indicator.inputField = Node("Name", form.transform).AddComponent<TMP_InputField>();
            indicator.saveButton = NewButton("Save", form.transform);
            // The indicator registers itself in the network under its own name, while the tab
            // below is linked to an existing entry.
            indicator.registrationMode = NetworkRegistrationMode.FromLocal;
            indicator.networkName = "TaskFormIndicator";
            var tab = Node("SettingsTab", form.transform);
            var tabNo = tab.AddComponent<NetworkHierarchyObject>();
            tabNo.registrationMode = NetworkRegistrationMode.Link;
            tabNo.networkName = "SettingsTab";
            tab.AddComponent<ClosedTab>();
            form.SetActive(true);
            // The tab folds only once the room has linked it, so the wait covers both the
            // indicator and the tab.
            Assert.True(host.Until(() => indicator.IsReady() && !tab.activeSelf)); // the tab folds once the room links it
            Assert.Equal(Color.white, form.GetComponent<Image>().color);

            indicator.inputField.text = "Pit 3";
            // Typing marks the form as changed and turns it red; saving turns it grey.
            Assert.Equal(Color.red, form.GetComponent<Image>().color);
            indicator.saveButton.onClick.Invoke();
            Assert.Equal(Color.grey, form.GetComponent<Image>().color);
        }

        [Fact]
        public void DranenorThemeGivesItsButtonsTheirColoursAndSpriteOnceTheyAreInTheRoom()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var canvas = Node("Canvas");
            var theme = canvas.AddComponent<DranenorUIStyle>();
            theme.buttonSprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero, 100);
            var go = Node("Button", canvas.transform);
            go.SetActive(false);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            var button = go.AddComponent<UIButton>();
            // The button registers in the network and uses the on/off toggle style; the theme
            // colours it only once it is ready.
            button.initialStyle = ElementStyle.ToggleOnOff;
            button.registrationMode = NetworkRegistrationMode.FromLocal;
            button.networkName = "ThemedButton";
            go.SetActive(true);
            Assert.True(host.Until(button.IsReady));
            // One frame is allowed for the theme to apply after the button becomes ready.
            Frames(1);

            Assert.Same(theme.buttonSprite, go.GetComponent<Image>().sprite);
            Assert.Equal(new Color(0.6313726f, 0.6313726f, 0.6313726f), go.GetComponent<Image>().color); // gray when normal
            // Selecting the button switches it to its "on" colour.
            button.SetItemState(UIButton.ItemState.SELECTED);
            Assert.Equal(new Color(0.8392157f, 0.45882353f, 0.02745098f), go.GetComponent<Image>().color); // orange when on
            // The disabled text colour for the toggle style is read from the theme's style object.
            Assert.Equal(new Color(0.78431374f, 0.78431374f, 0.78431374f), theme.GetUIStyle().GetDisabledTextColor(ElementStyle.ToggleOnOff));
        }
    }
}
