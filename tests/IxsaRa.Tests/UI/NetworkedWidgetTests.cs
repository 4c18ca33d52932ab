/*
 * Checks networked UI widgets across two client connections in one room of a RoomServerHost
 * started for each test. The constructor starts the server and connects clients A and B, waiting
 * until each is ready. Pair<T> builds the same named widget under a separate inactive root for
 * each client and loads that root through its client, so each copy registers with its own
 * connection and both link by name. Tests change state on one copy after Settle, then Pump frames
 * until the other copy shows it. Dispose tears down the scene before stopping the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxsaRa.RoomServer;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.UI
{
    /// <summary>
    /// Networked UI controls (009) with two clients in one room of the room-server stand-in. Each client's scene holds the
    /// same menu; the controls are linked by name, state set on one client shows on the other, events fire on the owner.
    /// </summary>
    [Collection("Engine")]
    public class NetworkedWidgetTests : UiScene
    {
        /// <summary>
        /// A client's connection. In the app each client is its own process whose scene objects find the one connection;
        /// here both clients share a process, so a client's scene is activated while its connection is the scene's one.
        /// </summary>
        public class ClientConnection : NetworkConnection
        {
            public void LoadScene(GameObject sceneRoot)
            {
                // _instance is set to this client before the root is activated, so the scene
                // objects starting inside SetActive pick up this client and not the one loaded
                // last.
                _instance = this;
                sceneRoot.SetActive(true);
                // One 0.02 s step runs a frame for the newly active objects.
                Player.Step(0.02f);
            }
        }

        readonly RoomServerHost server;
        readonly ClientConnection a, b;

        public NetworkedWidgetTests()
        {
            // Port 0 is passed, and clients take the address from server.Url.
            server = RoomServerHost.Start(0);
            a = Connect("A");
            b = Connect("B");
        }

        public override void Dispose()
        {
            base.Dispose();
            server.Dispose();
        }

        ClientConnection Connect(string name)
        {
            var go = new GameObject(name);
            // Kept inactive while serverAddress is set, so the connection starts with it.
            go.SetActive(false);
            var connection = go.AddComponent<ClientConnection>();
            connection.serverAddress = server.Url;
            go.SetActive(true);
            bool ready = false;
            connection.WhenReady(() => ready = true);
            // Fails the test with the client's name if it is not ready within Pump's 400 frames.
            Assert.True(Pump(() => ready), name + " did not get ready");
            return connection;
        }

        /// <summary>Frames at the wall clock's pace (game time never outruns the room's ping timeout) until the condition holds, up to 8 s.</summary>
        static bool Pump(Func<bool> until, int frames = 400) => Player.StepUntil(until, 0.02f, frames, 20);

        /// <summary>
        /// The same control in both clients' scenes (under a root per client), placed with its scene fields
        /// (registrationMode Link, networkName) and linked through the room by name.
        /// </summary>
        (T onA, T onB) Pair<T>(string name, Action<GameObject> build, Action<T> fields = null) where T : NetworkObject
        {
            T Make(ClientConnection c)
            {
                var root = Node("Menu");
                root.SetActive(false);
                var go = Node(name, root.transform);
                build(go);
                var widget = go.AddComponent<T>();
                // These are the fields a scene would hold, set before LoadScene activates the
                // widget.
                widget.registrationMode = NetworkRegistrationMode.Link;
                widget.persistenceLevel = PersistenceLevel.Scene;
                widget.networkName = name;
                fields?.Invoke(widget);
                c.LoadScene(root);
                return widget;
            }
            // A's copy is made and loaded before B's.
            var pair = (Make(a), Make(b));
            Assert.True(Pump(() => pair.Item1.IsReady() && pair.Item2.IsReady()), name + " was not linked");
            return pair;
        }

        /// <summary>Ownership changes are debounced by 0.5 s of wall-clock time, and linking has just set the owners.</summary>
        static void Settle() => System.Threading.Thread.Sleep(600);

        /// <summary>
        /// A TextMeshProUGUI child named Label, for controls that show text.
        /// </summary>
        static void Label(GameObject go) => Node("Label", go.transform).AddComponent<TextMeshProUGUI>();

        [Fact]
        public void TextButtonAndToggleStateReachTheOtherClientAndEventsFireOnTheOwner()
        {
            var (textA, textB) = Pair<UIText>("Title", Label);
            var (buttonA, buttonB) = Pair<UIButton>("Start", go => { go.AddComponent<Image>(); go.AddComponent<Button>(); Label(go); });
            var (toggleA, toggleB) = Pair<UIToggle>("Mute", go => { go.AddComponent<Toggle>(); Label(go); });
            var changedA = new List<bool>();
            var changedB = new List<bool>();
            toggleA.onValueChanged.AddListener(changedA.Add);
            toggleB.onValueChanged.AddListener(changedB.Add);
            // Waits out the debounce so ownership has settled before A makes its changes.
            Settle();
            textA.SetText("Welcome");
            buttonA.SetInteractable(false);
            toggleA.ToggleState();
            // All three changes must arrive at B; the condition is polled each frame.
            Assert.True(Pump(() => textB.GetText() == "Welcome" && !buttonB.button.interactable && toggleB.GetToggleState()));
            Assert.Equal("Welcome", textB.GetComponentInChildren<TMP_Text>().text);
            Assert.True(toggleB.GetComponent<Toggle>().isOn);
            // A non-interactable button takes UIStyle's disabled colour for the primary style.
            Assert.Equal(UIStyle.instance.GetDisabledColor(ElementStyle.PRIMARY), buttonB.GetComponent<Image>().color);
            // The toggle event fires only on A, the client that changed it; B receives the state
            // but records nothing.
            Assert.Equal(new[] { true }, changedA);
            Assert.Empty(changedB);

            // The other client takes over: it now owns the toggle and its events.
            Settle();
            // After another settle, toggling from B switches A off and fires the event on B alone.
            toggleB.ToggleState();
            Assert.True(Pump(() => !toggleA.GetToggleState()));
            Assert.Equal(new[] { false }, changedB);
            Assert.Equal(new[] { true }, changedA);
        }

        [Fact]
        public void AToggleLockedByTheOtherClientIsUsableAgainOnceTheLockEnds()
        {
            var (toggleA, toggleB) = Pair<UIToggle>("Mute", go => { go.AddComponent<Toggle>(); Label(go); });
            var toggle = toggleA.GetComponent<Toggle>();

            // A lock taken on B disables A's Toggle, and unlocking enables it again.
            toggleB.Lock();
            Assert.True(Pump(() => !toggle.interactable));
            toggleB.Unlock();
            Assert.True(Pump(() => toggle.interactable));
        }

        [Fact]
        public void SliderDropDownAndInputFieldValuesReachTheOtherClient()
        {
            var (sliderA, sliderB) = Pair<UISlider>("Volume", go => { Node("Slider", go.transform).AddComponent<Slider>(); Label(go); Node("Max", go.transform).AddComponent<TextMeshProUGUI>(); },
                s => { s.minimumValueText = s.transform.Find("Label").GetComponent<TMP_Text>(); s.maximumValueText = s.transform.Find("Max").GetComponent<TMP_Text>(); });
            var (dropA, dropB) = Pair<UIDropDown>("Quality", go => go.AddComponent<TMP_Dropdown>().AddOptions(new List<TMP_Dropdown.OptionData> { new("Option A") }));
            var (inputA, inputB) = Pair<UIInputField>("Name", go => Node("Field", go.transform).AddComponent<TMP_InputField>());
            var picked = new List<string>();
            dropA.onValueChanged.AddListener(picked.Add);
            Settle();

            // The maximum is raised before the value is set, because a Unity Slider clamps its
            // value to its range, which starts at 0 to 1.
            sliderA.SetMaxVAlue(10);
            sliderA.SetValue(7);
            // The new options replace Option A, so index 1 is High.
            dropA.SetOptions(new List<string> { "Low", "High" });
            dropA.GetComponent<TMP_Dropdown>().value = 1;
            // The user selects the field before typing, which claims it whoever linked it first.
            var field = inputA.GetComponentInChildren<TMP_InputField>();
            field.OnSelect(null);
            field.text = "Ada";
            Assert.True(Pump(() => sliderB.GetValue() == 7 && dropB.GetValue() == "High" && inputB.GetText() == "Ada"));
            Assert.Equal(10, sliderB.GetSlider().maxValue);
            Assert.Equal(7, sliderB.GetSlider().value);
            Assert.Equal(1, dropB.GetComponent<TMP_Dropdown>().value);
            Assert.Equal("Ada", inputB.GetComponentInChildren<TMP_InputField>().text);
            // High is recorded once, by A's listener, when the index changes.
            Assert.Equal(new[] { "High" }, picked);
        }

        [Fact]
        public void ScrollPositionFollowsTheOwnerAndListEntriesAndSelectionAreShared()
        {
            var entry = Prefab("Entry");
            entry.AddComponent<Image>();
            entry.AddComponent<StringListEntry>();
            Label(entry);
            void ListScene(GameObject go)
            {
                // A ScrollRect with a viewport and 400-high content, as the list's scene holds it.
                var scroll = go.AddComponent<ScrollRect>();
                scroll.viewport = (RectTransform)Node("Viewport", go.transform).transform;
                scroll.content = (RectTransform)Node("Content", scroll.viewport).transform;
                scroll.content.sizeDelta = new Vector2(100, 400);
            }
            var (listA, listB) = Pair<UIListView<string>>("Rooms", ListScene, l =>
            {
                l.verticalScrolling = true;
                l.entryPrefab = entry;
                // Rows are built under the ScrollRect's content.
                l.slot = l.GetComponent<ScrollRect>().content.gameObject;
            });
            var selected = new List<string>();
            listA.OnEntrySelected.AddListener(selected.Add);
            listB.OnEntrySelected.AddListener(selected.Add);
            Settle();

            // A takes ownership, so its entries, selection and scroll position are the ones that
            // reach B.
            listA.TakeOwnership();
            listA.SetEntries(new List<string> { "Lobby", "Lab", "Hall" });
            Assert.True(Pump(() => listB.slot.transform.childCount == 3));
            Assert.Equal(ScrollRect.MovementType.Unrestricted, listB.GetComponent<ScrollRect>().movementType);
            // Clicking row 1 on A selects Lab on both clients, and the shared selected list
            // receives it only once.
            listA.slot.transform.GetChild(1).GetComponent<StringListEntry>().OnPointerClick(Pointer);
            listA.GetComponent<ScrollRect>().normalizedPosition = new Vector2(0, 0.25f);
            Assert.True(Pump(() => listB.slot.transform.GetChild(1).GetComponent<StringListEntry>().selected
                && listB.GetComponent<ScrollRect>().normalizedPosition == new Vector2(0, 0.25f)));
            Assert.Equal("Lab", listB.GetSelected());
            Assert.Equal(new[] { "Lab" }, selected);
            Assert.Equal(new Vector2(0, 0.25f), listB.GetScrollPositon());

            // A non-owner's own scrolling is not sent.
            listB.GetComponent<ScrollRect>().normalizedPosition = new Vector2(0, 0.9f);
            // The condition never holds, so this runs all 20 frames, giving a sent position time
            // to arrive.
            Pump(() => false, 20);
            Assert.Equal(new Vector2(0, 0.25f), listA.GetComponent<ScrollRect>().normalizedPosition);
        }

        [Fact]
        public void TabsCanvasBoardImageAndDepthButtonStateReachTheOtherClient()
        {
            var (tabsA, tabsB) = Pair<UIMenuTabManager>("Tabs", go =>
            {
                foreach (var n in new[] { "General", "Audio" })
                {
                    var tab = Node(n, go.transform);
                    tab.AddComponent<Button>();
                    // Each tab button gets a sibling panel named after it, whose visibility
                    // follows the active tab.
                    tab.AddComponent<TabButtton>().menuPanel = Node(n + " panel", go.transform);
                }
            }, m => { m.tabButtonList = m.GetComponentsInChildren<TabButtton>(true).ToList(); m.saveSelection = true; m.tabManagerSaveID = "menu.tab"; });
            var (canvasA, canvasB) = Pair<UICanvas>("Overlay", go => go.AddComponent<CanvasScaler>());
            var (boardA, boardB) = Pair<UIBoard>("Board", Label);
            var (imageA, imageB) = Pair<UIImage>("Icon", go => Node("Picture", go.transform).AddComponent<Image>());
            var (depthA, depthB) = Pair<UIDepthButton>("Press", go =>
            {
                go.AddComponent<Image>();
                go.AddComponent<Button>();
                Node("Hand", go.transform).AddComponent<ButtonHandInteractionManager>();
            });
            Settle();

            // Clicking the second tab on A selects it on B.
            tabsA.tabButtonList[1].GetComponent<Button>().OnPointerClick(Pointer);
            canvasA.TakeOwnership();
            canvasA.SetLayerMask("UI");
            // Disabling the canvas on A deactivates B's canvas object.
            canvasA.SetEnableFlag(false);
            boardA.SetText("Notes");
            boardA.SetDimensions(new Vector2(300, 200));
            imageA.SetImage("Icons/info");
            imageA.SetImageColor(Color.red);
            // A press on A's hand manager reaches B as the button's local z of 0.
            depthA.GetComponentInChildren<ButtonHandInteractionManager>().OnPointerDown(Pointer);
            Assert.True(Pump(() => tabsB.activeTab == tabsB.tabButtonList[1] && !canvasB.gameObject.activeSelf
                && boardB.GetText() == "Notes" && imageB.GetImageAssetPath() == "Icons/info" && depthB.transform.localPosition.z == 0f));
            Assert.True(tabsB.tabButtonList[1].menuPanel.activeSelf);
            Assert.False(tabsB.tabButtonList[0].menuPanel.activeSelf);
            Assert.Equal(LayerMask.NameToLayer("UI"), canvasB.gameObject.layer);
            Assert.Equal(new Vector2(300, 200), ((RectTransform)boardB.transform).sizeDelta);
            Assert.Equal("info", imageB.image.sprite.name);
            // The colour is awaited separately rather than inside the first Pump condition.
            Assert.True(Pump(() => imageB.image.color == Color.red));

            // Render mode changes on B apply at once: overlay switches the scaler to scale with
            // screen size, and world space disables it.
            canvasB.SetRenderMode(RenderMode.ScreenSpaceOverlay);
            Assert.Equal(CanvasScaler.ScaleMode.ScaleWithScreenSize, canvasB.GetComponent<CanvasScaler>().uiScaleMode);
            canvasB.SetRenderMode(RenderMode.WorldSpace);
            Assert.Equal(RenderMode.WorldSpace, canvasB.GetComponent<Canvas>().renderMode);
            Assert.False(canvasB.GetComponent<CanvasScaler>().enabled);

            // Deactivating A's menu root saves the selected tab, index 1, under menu.tab.
            tabsA.transform.parent.gameObject.SetActive(false);
            Assert.Equal(1, PlayerPrefs.GetInt("menu.tab"));
        }

        [Fact]
        public void AButtonLockedByTheOtherClientIsSwitchedOffUntilUnlocked()
        {
            var (buttonA, buttonB) = Pair<UIButton>("Edit", go => { go.AddComponent<Image>(); go.AddComponent<Button>(); Label(go); });
            Settle();
            buttonA.TakeOwnership();
            // A owns and locks the button. B then sees the lock, its button turns non-interactable
            // and its TakeOwnership fails, while A's own button stays usable.
            buttonA.Lock();
            Assert.True(Pump(() => buttonB.IsLockedByOther() && !buttonB.button.interactable));
            Assert.False(buttonB.TakeOwnership());
            Assert.True(buttonA.button.interactable);

            // Unlocking clears B's lock flag and makes its button interactable again.
            buttonA.Unlock();
            Assert.True(Pump(() => !buttonB.IsLockedByOther() && buttonB.button.interactable));
        }
    }
}
