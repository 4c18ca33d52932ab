/*
 * Integration tests that enter the hall through AppStartHost and drive the singleton label,
 * content frame and instruction managers. They check each result twice: on the rebuilt scene
 * objects, and by reading the backend directly through RESTDatabase under
 * /api/scenes/{HallId}/{kind}/. A typical flow creates or seeds a record, calls Clear then Init on
 * a manager to reload as on scene entry, and polls with host.Until, because storing and loading
 * finish asynchronously. Deletions are checked by a read that comes back empty.
 */
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Annotations of an editable hall: stored in the backend by the scene's annotation managers, rebuilt on load, shown by policy.</summary>
    [Collection("Engine")]
    public class AnnotationTests : UiScene
    {
        /// <summary>
        /// Sets "editable" on the hall record before entering, so the managers grant edit rights;
        /// tests that create or change annotations start here.
        /// </summary>
        static AppStartHost EditableHall()
        {
            var host = new AppStartHost(editHall: h => h["editable"] = true);
            host.EnterHall();
            return host;
        }

        /// <summary>
        /// Issues one GET per call and waits until either a record or an error arrives. An error,
        /// as for a deleted record, leaves item null, so null is returned instead of the wait
        /// failing. Inside an Until predicate, every poll issues a fresh GET.
        /// </summary>
        static T Stored<T>(AppStartHost host, string kind, int id) where T : class
        {
            T item = null;
            string error = null;
            // For example, kind "labelAnnotation" with id 7 reads "/api/scenes/" + HallId +
            // "/labelAnnotation/" with the key "7".
            new RESTDatabase<T>(ApplicationManager.instance.database, "/api/scenes/" + AppStartHost.HallId + "/" + kind + "/").Get(id.ToString(), (t, e) => { item = t; error = e; });
            Assert.True(host.Until(() => item != null || error != null));
            return item;
        }

        [Fact]
        public void LabelIsStoredEditedReloadedShownByPolicyAndDeleted()
        {
            using var host = EditableHall();
            var labels = LabelAnnotationsManager.instance;
            var table = new GameObject("Table");
            table.transform.position = new Vector3(4, 0, 0);
            // The Fixture makes the table a valid parent, and SetParentGameObject finds it by the
            // name "Table".
            table.AddComponent<Fixture>();

            // what the creation tool does: the scene's label prefab placed on the table, then stored
            var placed = Object.Instantiate(labels.annotationLabelPrefabs[0]).GetComponent<UILabelAnnotation>();
            // Properties are set only after the label reports ready.
            Assert.True(host.Until(placed.IsReady));
            placed.SetPropertyValueFromString("text", "Valve DN50");
            placed.SetParentGameObject("Table");
            placed.transform.localPosition = new Vector3(0, 1, 0);
            // The backend assigns the id asynchronously, so the next step polls until the id is
            // above zero before using it.
            labels.CreateNewAnnotationJson(placed.gameObject);
            Assert.True(host.Until(() => placed.GetAnnotationID() > 0));
            int id = placed.GetAnnotationID();
            Assert.Equal("UILabelAnnotation" + id, placed.name);
            Assert.NotNull(GameObject.Find("rayEditingGameObject" + id)); // a new label opens in edit mode

            placed.SetScale(2);
            placed.SetDesign(Color.yellow);
            placed.SetVisibilityRange(new Range<float>(0.5f, 2));
            placed.GetComponent<AnnotationEditor>().UpdateAnnotationJson(); // the edit board's "done"
            // Each poll re-reads the record, so this waits until the edit has actually reached the
            // backend.
            Assert.True(host.Until(() => Stored<LabelAnnotation>(host, "labelAnnotation", id).scale == 2));
            var stored = Stored<LabelAnnotation>(host, "labelAnnotation", id);
            // The stored position is the local offset (0,1,0) under the parent, not the world
            // position.
            Assert.Equal(("Table", Color.yellow, new Vector3(0, 1, 0), "Valve DN50"), (stored.gameObject, stored.color, stored.position, stored.text));

            // a new load of the scene's labels rebuilds it from the backend
            labels.Clear();
            // Destruction completes at the end of a frame. Only then does Unity's overloaded
            // equality report the label as null.
            Frames(1);
            Assert.True(placed == null);
            labels.Init(AppStartHost.HallId, true);
            UILabelAnnotation loaded = null;
            // The assignment inside the predicate keeps the label that was found, for the
            // assertions that follow.
            Assert.True(host.Until(() => (loaded = Object.FindObjectOfType<UILabelAnnotation>()) != null && loaded.GetScale() == 2));
            Assert.Equal((id, Color.yellow, "Valve DN50"), (loaded.GetAnnotationID(), loaded.GetDesign(), loaded.bodyText.GetComponent<TMPro.TMP_Text>().text));
            // The world position is the table at (4,0,0) plus the stored local offset (0,1,0),
            // giving (4,1,0). This shows the parent was restored on load.
            BeltariaTests.Near(new Vector3(4, 1, 0), loaded.transform.position);

            // shown by the room-wide policy: off, on, or only while the user's platform scale is in the label's range
            var canvas = loaded.GetComponent<Canvas>();
            Frames(1);
            // Right after loading, the label's canvas is hidden until a policy is chosen.
            Assert.False(canvas.enabled);
            labels.SetVisibilityState(AnnotationsManager.VisibilityState.On);
            Assert.True(canvas.enabled);
            labels.SetVisibilityState(AnnotationsManager.VisibilityState.SizeDependent);
            // The range stored earlier, 0.5 to 2, was reloaded with the label. The user's scale of
            // 1 lies inside it, so the label is shown.
            Assert.True(canvas.enabled);
            loaded.SetVisibilityRange(new Range<float>(2, 5)); // the user's scale 1 is below the range
            Assert.False(canvas.enabled);

            // Deletion removes both the scene object and the backend record. The second wait
            // relies on Stored returning null once the GET fails.
            loaded.GetComponent<AnnotationEditor>().DeleteAnnotation();
            Assert.True(host.Until(() => loaded == null));
            Assert.True(host.Until(() => Stored<LabelAnnotation>(host, "labelAnnotation", id) == null));
        }

        [Fact]
        public void EditingNeedsTheScenesEditPermission()
        {
            using var host = new AppStartHost(); // the hall is not editable
            host.EnterHall();
            var labels = LabelAnnotationsManager.instance;
            var modes = new List<bool>();
            // Records the value of every edit-mode change event, so the test can check that the
            // refused request raised none.
            labels.ChangeEditMode.AddListener(modes.Add);
            labels.EnableEditing(true);
            // Without permission the request is ignored: the mode stays off and no event is
            // raised.
            Assert.False(labels.GetEditMode());
            labels.Clear();
            // The hall itself is still not editable, so the permission here comes from the second
            // argument to Init.
            labels.Init(AppStartHost.HallId, true); // loaded again with permission (an editable scene)
            labels.EnableEditing(true);
            Assert.True(labels.GetEditMode());
            // There is exactly one event, from the second request; the refused first request added
            // nothing.
            Assert.Equal(new[] { true }, modes);
        }

        [Fact]
        public void TheLabelToggleSwitchesHiddenLabelsBackOn()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var labels = LabelAnnotationsManager.instance;
            labels.SetVisibilityState(AnnotationsManager.VisibilityState.Off);
            // Toggling from Off goes to On, not to SizeDependent.
            labels.ChangeVisibilityState(); // the instruction panel's label button
            Assert.Equal(AnnotationsManager.VisibilityState.On, labels.GetVisibilityState());
        }

        /// <summary>
        /// POSTs the item and waits only for a returned record. An error leaves added null, so the
        /// wait fails instead of returning.
        /// </summary>
        static T Add<T>(AppStartHost host, string kind, T item) where T : class
        {
            T added = null;
            new RESTDatabase<T>(ApplicationManager.instance.database, "/api/scenes/" + AppStartHost.HallId + "/" + kind + "/").Add(item, (t, e) => added = t);
            Assert.True(host.Until(() => added != null));
            return added;
        }

        [Fact]
        public void ContentFramesAndInstructionsAreLoadedFromTheBackendAndInstructionPagesAreKeptThere()
        {
            using var host = EditableHall();
            // These records are written straight to the backend, bypassing the managers; only the
            // reload below makes them appear in the scene.
            var frame = Add(host, "contentFrame", new ContentFrameAnnotation { position = new Vector3(0, 2, 0), scale = 0.02f, textFontSize = 5, titleFontSize = 8, sizeFactor = 300, visibilityRange = new Range<float>(0, 10) });
            var instruction = Add(host, "instruction", new InstructionAnnotation { size = new Vector2(300, 400), footerVisibility = true,
                pages = new List<InstructionPage> { new InstructionPage { title = "Open valve", text = "Turn left" }, new InstructionPage { title = "Close valve" } } });
            // The backend numbers the pages of a new instruction in list order, starting at 1.
            Assert.Equal(new[] { 1, 2 }, instruction.pages.ConvertAll(p => p.id)); // new pages are numbered

            // the scene's annotations are loaded again (as on entering the scene)
            foreach (AnnotationsManager m in new AnnotationsManager[] { ContentFramesManager.instance, InstructionsManager.instance }) { m.Clear(); m.Init(AppStartHost.HallId, true); }
            UIContentFrame shownFrame = null;
            UIInstruction panel = null;
            // Both objects must be found and filled in within one predicate, with a longer timeout
            // of 600.
            Assert.True(host.Until(() => (shownFrame = Object.FindObjectOfType<UIContentFrame>()) != null && shownFrame.GetTitleFontSize() == 8
                && (panel = Object.FindObjectOfType<UIInstruction>()) != null && panel.GetPages()?.Count == 2, 600));
            Assert.Equal(("UIContentFrameAnnotation" + frame.id, 0.02f, 5f, 300f), (shownFrame.name, shownFrame.GetScale(), shownFrame.GetTextFontSize(), shownFrame.GetSizeFactor()));
            // The title font size from the record reaches the shown TMP title component itself.
            Assert.Equal(8, shownFrame.titleText.fontSize);
            Assert.Equal(("UIInstructionAnnotation" + instruction.id, new Vector2(300, 400), "Close valve"), (panel.name, panel.GetSize(), panel.GetPages()[1].title));
            TMPro.TMP_Text Shown(string path) => panel.transform.Find(path).GetComponent<TMPro.TMP_Text>();
            // The footer's text reflects the first of the two pages.
            Assert.Equal(("Open valve", "Turn left", "Schritt 1 von 2"), (Shown("InstructionScrollView/Content/Title").text, Shown("InstructionScrollView/Content/BodyText/Text").text, Shown("Footer/PagesIndexText").text));

            // a page added after the first one is numbered by the backend; one page's change and a deletion go to the page route
            var editor = panel.GetComponent<InstructionEditor>();
            editor.AddPage.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            // Page ids continue from the existing 1 and 2, so the new page gets id 3. It is
            // inserted at index 1, right after the current first page.
            Assert.True(host.Until(() => panel.GetPages().Count == 3 && panel.GetPages()[1].id == 3));
            // Only this page is sent, addressed by its id, together with the id of its
            // instruction.
            InstructionsManager.instance.UpdatePageJson(new InstructionPage { id = 3, title = "Check pressure" }, instruction.id);
            Assert.True(host.Until(() => Stored<InstructionAnnotation>(host, "instruction", instruction.id).pages.Exists(p => p.title == "Check pressure")));
            editor.DeletePage.GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); // the current page: the new one
            Assert.True(host.Until(() => Stored<InstructionAnnotation>(host, "instruction", instruction.id).pages.Count == 2));
            // The two original pages remain, in their original order.
            Assert.Equal(new[] { "Open valve", "Close valve" }, Stored<InstructionAnnotation>(host, "instruction", instruction.id).pages.ConvertAll(p => p.title));

            shownFrame.GetComponent<AnnotationEditor>().DeleteAnnotation();
            Assert.True(host.Until(() => shownFrame == null));
            // The deleted frame's record is gone, so Stored returns null.
            Assert.Null(Stored<ContentFrameAnnotation>(host, "contentFrame", frame.id));
        }

        [Fact]
        public void ContentFramesPictureIsShownAndSavedBackWithTheFrame()
        {
            using var host = EditableHall();
            var frame = Add(host, "contentFrame", new ContentFrameAnnotation { position = new Vector3(0, 2, 0), scale = 0.02f, sizeFactor = 300, visibilityRange = new Range<float>(0, 10), imageUrl = "Textures/Pump",
                title = "Pump P1", text = "Check the seal" });
            ContentFramesManager.instance.Clear();
            ContentFramesManager.instance.Init(AppStartHost.HallId, true);
            GameObject shownGo = null;
            // The frame is found by the name its record id gives it.
            Assert.True(host.Until(() => (shownGo = GameObject.Find("UIContentFrameAnnotation" + frame.id)) != null, 600));
            var shown = shownGo.GetComponent<UIContentFrame>();
            // The image property reports the stored path, and the picture child is active.
            Assert.Equal("Textures/Pump", shown.GetPropertyValueAsString("image"));
            Assert.True(shown.transform.Find("Layout/Picture").gameObject.activeSelf);
            Assert.Equal(("Pump P1", "Check the seal"), (shown.titleText.text, shown.transform.Find("Layout/Body").GetComponent<TMPro.TMP_Text>().text));

            shown.SetPropertyValueFromString("image", "Textures/Valve"); // another picture, then saved: the record is rebuilt from the frame
            // The record is rebuilt from the shown frame, which is why the new image path is
            // stored.
            ContentFramesManager.instance.UpdateAnnotationJson(frame.id);
            Assert.True(host.Until(() => Stored<ContentFrameAnnotation>(host, "contentFrame", frame.id).imageUrl == "Textures/Valve"));
            var saved = Stored<ContentFrameAnnotation>(host, "contentFrame", frame.id);
            Assert.Equal(("Pump P1", "Check the seal"), (saved.title, saved.text)); // the texts are kept
            shown.SetPropertyValueFromString("image", "");
            Assert.False(shown.transform.Find("Layout/Picture").gameObject.activeSelf); // no picture: hidden
        }
    }
}
