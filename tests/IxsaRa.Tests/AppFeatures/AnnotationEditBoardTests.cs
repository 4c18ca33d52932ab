/*
 * Drives the running app's annotation features end to end. Each test starts an AppStartHost and
 * reaches the hall, then gets an annotation from either the backend or the scene's own prefab. It
 * then builds the annotation's edit board by hand from RectTransform objects that carry UI
 * components with network names. Changes go through the widgets themselves (slider values, toggle
 * states, button clicks) and are checked on the annotation, its transform and the manager's latest
 * values. host.Until polls until a condition holds, so every wait for readiness or a backend round
 * trip goes through it. Sharing the Engine collection keeps xUnit from running these tests in
 * parallel.
 */
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Annotations of the running app's scene (editable hall, room server on loopback) and their edit boards.</summary>
    [Collection("Engine")]
    public class AnnotationEditBoardTests
    {
        /// <summary>
        /// Gives the component its network name and sets its registration mode to FromLocal, then
        /// returns the same object so the call can wrap an AddComponent inline.
        /// </summary>
        internal static T Net<T>(T obj, string name) where T : NetworkObject
        {
            obj.networkName = name;
            obj.registrationMode = NetworkRegistrationMode.FromLocal;
            return obj;
        }

        /// <summary>
        /// UI components need a RectTransform, so every board part starts here; SetParent with
        /// false keeps the default local values, so a new child sits at its parent's origin.
        /// </summary>
        static GameObject Rect(string name, Transform parent = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// The TextMeshProUGUI goes on a child named Label, while the UIText with the network name
        /// goes on the named object itself.
        /// </summary>
        static UIText Text(Transform parent, string name)
        {
            GameObject go = Rect(name, parent);
            Rect("Label", go.transform).AddComponent<TextMeshProUGUI>();
            return Net(go.AddComponent<UIText>(), name);
        }

        /// <summary>
        /// The Unity Slider's maxValue sets the top of the slider's range; both the minimum and
        /// maximum value texts of the UISlider point to one Label text.
        /// </summary>
        static UISlider Slider(Transform parent, string name, float max)
        {
            GameObject go = Rect(name, parent);
            go.Child("Slider").AddComponent<UnityEngine.UI.Slider>().maxValue = max;
            var slider = Net(go.AddComponent<UISlider>(), name);
            slider.minimumValueText = slider.maximumValueText = Rect("Label", go.transform).AddComponent<TextMeshProUGUI>();
            return slider;
        }

        /// <summary>
        /// Puts a Unity Toggle and its UIToggle on one object under the group's object; the caller
        /// adds any extra component, such as a range or font size, to the returned object.
        /// </summary>
        static UIToggle Toggle(Transform group, string name)
        {
            GameObject go = Rect(name, group);
            go.AddComponent<Toggle>();
            return Net(go.AddComponent<UIToggle>(), name);
        }

        /// <summary>Visibility-range toggles 0-5 m and 5-20 m in their group, with the range text.</summary>
        static void RangeToggles(EditBoard board, string prefix)
        {
            board.visibilityRange = Rect("Ranges", board.transform).AddComponent<ToggleGroup>();
            // Toggle 0 covers 0 to 5 and toggle 1 covers 5 to 20, so Pick(board.visibilityRange,
            // 1) in the tests selects the far range.
            Toggle(board.visibilityRange.transform, prefix + "Near").gameObject.AddComponent<UIToggleRange>().range = new Range<float>(0, 5);
            Toggle(board.visibilityRange.transform, prefix + "Far").gameObject.AddComponent<UIToggleRange>().range = new Range<float>(5, 20);
            board.visibilityRangeText = Text(board.transform, prefix + "RangeText");
        }

        /// <summary>
        /// Index is the position in GetComponentsInChildren order, which is creation order for
        /// these boards; an index past the last toggle throws.
        /// </summary>
        static void Pick(ToggleGroup group, int index)
        {
            Toggle[] toggles = group.GetComponentsInChildren<Toggle>();
            foreach (var t in toggles) t.isOn = false; // the group lets one toggle be on
            toggles[index].isOn = true;
        }

        [Fact]
        public void InstructionFromTheSceneDatabasePagesAsSchrittNVonMAndSavesNewPages()
        {
            using var host = new AppStartHost();
            host.Build();
            // The lobby has to be reached before the scene database is used; Until gives false if
            // the condition never holds in time, which fails the assertion.
            Assert.True(host.Until(host.InLobby));
            // the hall's instruction in the backend, as the editor tool saved it
            var instructions = new RESTDatabase<InstructionAnnotation>(host.Scene.Database, "/api/scenes/" + AppStartHost.HallId + "/instruction/");
            var saved = new InstructionAnnotation { position = new Vector3(0, 1.5f, 2), size = new Vector2(300, 400), footerVisibility = true, pages = new List<InstructionPage>
                { new InstructionPage { title = "Pumpe", text = "Ventil schliessen" }, new InstructionPage { title = "Motor", text = "Motor starten" } } };
            int id = 0;
            // The callback receives the stored record; id stays 0 until the backend answers, which
            // is why the next line waits for id > 0.
            instructions.Add(saved, (a, e) => id = a.id);
            Assert.True(host.Until(() => id > 0));

            host.StartSessionInHall();
            GameObject panel = null;
            // The panel is named UIInstructionAnnotation plus the backend id, so this find
            // succeeds only once this stored instruction has been loaded for the session.
            Assert.True(host.Until(() => (panel = GameObject.Find("UIInstructionAnnotation" + id)) != null));
            var shown = panel.GetComponent<UIInstruction>();
            Assert.Equal("Schritt 1 von 2", shown.GetPageIndexText());
            Assert.Equal("Pumpe", shown.GetPropertyValueAsString("title"));
            TMP_Text index = panel.transform.Find("Footer/PagesIndexText").GetComponent<TMP_Text>();
            Assert.Equal(("Pumpe", "Schritt 1 von 2"), (panel.transform.Find("InstructionScrollView/Content/Title").GetComponent<TMP_Text>().text, index.text));

            void Click(string button) => panel.transform.Find("Footer/" + button).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Click("NextPage");
            Assert.Equal("Schritt 2 von 2", index.text);
            Assert.Equal("Motor starten", panel.transform.Find("InstructionScrollView/Content/BodyText/Text").GetComponent<TMP_Text>().text);
            Click("NextPage"); // wraps round
            Assert.Equal("Schritt 1 von 2", shown.GetPageIndexText());
            // PrevPage from page 1 wraps the other way, to the last page.
            Click("PrevPage");
            Assert.Equal("Schritt 2 von 2", shown.GetPageIndexText());
            shown.SetPropertyValueFromString("text", "Motor starten, 10 s warten"); // the page's text edited, then saved as the editor does
            shown.UpdatePageJson();

            shown.CreateNewPage(); // after the current one, and saved with the instruction
            // Two pages, plus one inserted after the current page 2, make three, and the new page
            // becomes current: Schritt 3 von 3.
            Assert.Equal("Schritt 3 von 3", shown.GetPageIndexText());
            InstructionAnnotation stored = null;
            int polls = 0;
            Assert.True(host.Until(() =>
            {
                // Asks the backend only on every 30th poll (0, 30, 60, ...), and stored keeps the
                // latest answer; passing proves both the edited page 2 text and the third page
                // were saved.
                if (polls++ % 30 == 0) instructions.Get(id.ToString(), (a, e) => stored = a);
                return stored != null && stored.pages.Count == 3 && (stored.pages[1].title, stored.pages[1].text) == ("Motor", "Motor starten, 10 s warten");
            }, 900));
            // The current page is page 3, the last one, so deleting it leaves two pages.
            shown.DeletePage();
            Assert.Equal(2, shown.GetPages().Count);
            Assert.Equal("Schritt 1 von 2", shown.GetPageIndexText()); // the last page went: back to page 1
        }

        [Fact]
        public void LabelEditBoardScalesRecoloursBillboardsAndRangesItsLabelWhileEditing()
        {
            // The hall is marked editable before the host starts, which the label's edit board
            // needs.
            using var host = new AppStartHost(editHall: h => h["editable"] = true);
            host.EnterHall();
            Transform cam = Camera.main.transform;
            // the scene's label prefab, as the label tool places it
            GameObject labelGo = Object.Instantiate(LabelAnnotationsManager.instance.annotationLabelPrefabs[0].gameObject, cam.position + new Vector3(2, 0, 0), Quaternion.identity);
            var line = labelGo.GetComponent<LineRenderer>();
            var label = labelGo.GetComponent<UILabelAnnotation>();
            Assert.True(host.Until(label.IsReady));
            // The id renames the object to UILabelAnnotation plus the id, and the board below is
            // given the same id 4.
            label.SetAnnotationID(4);
            Assert.Equal("UILabelAnnotation4", labelGo.name);

            // its edit board
            GameObject boardGo = Rect("LabelEditBoard");
            // On an inactive object Unity defers Awake until activation, so the board's widget
            // fields are all filled before any of its components start.
            boardGo.SetActive(false);
            boardGo.AddComponent<Canvas>();
            var board = boardGo.AddComponent<EditBoard>();
            board.scaleSlider = Slider(boardGo.transform, "LabelScale", 40);
            board.billboardToggle = Toggle(boardGo.transform, "LabelBillboard");
            GameObject colour = Rect("LabelColour", boardGo.transform);
            colour.AddComponent<Image>();
            colour.AddComponent<Button>();
            board.changeColor = Net(colour.AddComponent<UIImageButton>(), "LabelColour");
            RangeToggles(board, "Label");
            board.CloseButton = Rect("Close", boardGo.transform).AddComponent<Button>();
            var boardNet = Net(boardGo.AddComponent<UILabelAnnotationEditBoard>(), "LabelEditBoard");
            boardGo.SetActive(true);
            boardNet.SetAnnotationID(4);
            Assert.False(boardGo.activeSelf); // shown only while editing
            LabelAnnotationsManager.instance.RegisterNewAnnotation(labelGo); // a label of the scene's list
            LabelAnnotationsManager.instance.EnableEditing(true);
            Assert.True(boardGo.activeSelf && boardGo.GetComponent<Canvas>().enabled);
            // Each widget has to be ready before its value or text can be read.
            Assert.True(host.Until(() => board.scaleSlider.IsReady() && board.billboardToggle.IsReady() && board.visibilityRangeText.IsReady() && board.changeColor.IsReady()));
            Assert.Equal("Visibility Range: [0, 0]", board.visibilityRangeText.GetText());

            board.scaleSlider.GetSlider().value = 30; // slider 30 -> scale 0.12
            Assert.Equal(0.12f, label.GetScale(), 5);
            Assert.Equal(0.12f, labelGo.transform.localScale.x, 5);
            // The line's start width follows the label scale: 0.4 at scale 0.12.
            Assert.Equal(0.4f, line.startWidth, 4);
            Assert.Equal("Scale: 0.12", board.scaleSlider.GetText());

            board.changeColor.GetComponent<Button>().onClick.Invoke(); // next design
            Assert.Equal(Color.yellow, label.GetDesign());
            Assert.Equal(Color.yellow, LabelAnnotationsManager.instance.GetLatestDesign());

            // Index 1 is the 5 to 20 m toggle, so the label, the range text and the manager's
            // latest range all take 5 to 20.
            Pick(board.visibilityRange, 1);
            Assert.Equal(5f, label.GetVisibilityRange().min);
            Assert.Equal("Visibility Range: [5, 20]", board.visibilityRangeText.GetText());
            Assert.Equal(20f, LabelAnnotationsManager.instance.GetLatestVisibilityRange().Value.max);

            board.billboardToggle.GetComponent<Toggle>().isOn = true;
            Assert.True(label.GetBillboard());
            // The condition never holds, so this only lets Until run to its limit of 2, giving the
            // billboard update time to turn the label before its facing is checked.
            host.Until(() => false, 2);
            Assert.True(Vector3.Dot(labelGo.transform.forward, Vector3.right) > 0.99f); // its front faces the camera

            board.CloseButton.onClick.Invoke(); // closed while the user keeps editing
            Assert.False(boardGo.activeSelf);
            LabelAnnotationsManager.instance.EnableEditing(false);
            LabelAnnotationsManager.instance.EnableEditing(true); // editing again shows it again
            Assert.True(boardGo.activeSelf);
        }

        [Fact]
        public void ContentFrameEditBoardFindsAFrameNotYetListedByNameAndSetsWidthScaleAndFonts()
        {
            using var host = new AppStartHost(editHall: h => h["editable"] = true);
            host.EnterHall();
            GameObject frameGo = Object.Instantiate(ContentFramesManager.instance.contentFramePrefab); // the scene's frame prefab
            var frame = frameGo.GetComponent<UIContentFrame>();
            TMP_Text body = frame.bodyText.GetComponent<TMP_Text>();
            Assert.True(host.Until(frame.IsReady));
            frame.SetAnnotationID(9); // then its stored values, as the ContentFramesManager applies them
            frame.SetScale(0.01f);
            // A size factor of 40 is the starting width, shown as Width: 40 once the board is
            // ready.
            frame.SetSizeFactor(40);
            frame.SetVisibilityRange(new Range<float>(0, 5));
            frame.SetTextFontSize(10);
            frame.SetTitleFontSize(14);
            Assert.Equal("UIContentFrameAnnotation9", frameGo.name);

            GameObject boardGo = Rect("FrameEditBoard");
            boardGo.SetActive(false);
            boardGo.AddComponent<Canvas>();
            var board = boardGo.AddComponent<EditBoard>();
            // Width slider 0 to 10, where width = 20 + 20 x value, so the starting width 40 is
            // value 1; the scale slider's value is an index into the frame's listed scales.
            board.sizeSlider = Slider(boardGo.transform, "FrameWidth", 10);
            board.scaleSlider = Slider(boardGo.transform, "FrameScale", 6);
            RangeToggles(board, "Frame");
            board.fontSize = Rect("FontSizes", boardGo.transform).AddComponent<ToggleGroup>();
            // Toggle 0 (text 10, title 14) matches the sizes set on the frame above, so it is the
            // one shown on; toggle 1 is the large pair (16, 24).
            foreach (var (name, text, title) in new[] { ("Small", 10f, 14f), ("Large", 16f, 24f) })
            {
                FontSize size = Toggle(board.fontSize.transform, "Font" + name).gameObject.AddComponent<FontSize>();
                size.textFontSize = text;
                size.titleFontSize = title;
            }
            board.fontSizeText = Text(boardGo.transform, "FontText");
            var boardNet = Net(boardGo.AddComponent<UIContentFrameEditBoard>(), "FrameEditBoard");
            // Editing is turned on and the frame put in edit mode before the board is activated
            // and given its id, as a new frame would be for its creator.
            ContentFramesManager.instance.EnableEditing(true);
            var frameEditor = frameGo.GetComponent<AnnotationEditor>();
            frameEditor.UpdateEditability(true); // a new frame opens in edit mode for its creator
            frameEditor.SetEditMode(true);
            boardGo.SetActive(true);
            boardNet.SetAnnotationID(9); // the frame is not in the manager's list yet: found by its name
            ContentFramesManager.instance.RegisterNewAnnotation(frameGo);
            Assert.True(boardGo.activeSelf && boardGo.GetComponent<Canvas>().enabled);
            Assert.True(host.Until(() => board.sizeSlider.IsReady() && board.scaleSlider.IsReady() && board.fontSizeText.IsReady() && board.visibilityRangeText.IsReady()));
            Assert.Equal("Width: 40", board.sizeSlider.GetText());
            Assert.True(board.fontSize.transform.GetChild(0).GetComponent<UIToggle>().GetToggleState()); // the frame's sizes: small

            board.sizeSlider.GetSlider().value = 2; // width = 20 + 20 x value
            Assert.Equal(60f, frame.GetSizeFactor());
            // The frame's slot RectTransform takes the new width of 60 as well.
            Assert.Equal(60f, frame.slot.GetComponent<RectTransform>().rect.width);
            Assert.Equal("Width: 60", board.sizeSlider.GetText());
            board.scaleSlider.GetSlider().value = 3; // the fourth listed scale
            Assert.Equal(0.05f, frameGo.transform.localScale.x, 5);
            // Index 1 is the large pair, so the title becomes 24 and the body text 16.
            Pick(board.fontSize, 1);
            Assert.Equal(24f, frame.titleText.fontSize);
            Assert.Equal(16f, body.fontSize);
            Assert.Equal("Font Sizes: [16, 24]", board.fontSizeText.GetText());
            // The far toggle raises the frame's visibility maximum from 5 to 20.
            Pick(board.visibilityRange, 1);
            Assert.Equal(20f, frame.GetVisibilityRange().max);
            // The manager's latest size follows the frame's new width of 60, not the starting 40.
            Assert.Equal(60f, ContentFramesManager.instance.GetLatestSize());
        }
    }
}
