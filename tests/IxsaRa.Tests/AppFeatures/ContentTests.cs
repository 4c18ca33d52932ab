using System;
using IxsaRa.Core;
using IxsaRa.Tests.Behavior;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>
    /// The Engine collection makes xUnit run these tests one at a time with the other classes in
    /// it, since they all share the static player and scene state.
    /// </summary>
    [Collection("Engine")]
    public class ContentTests : IDisposable
    {
        public ContentTests() { Player.Reset(); Fixture.ClearFixtures(); Offline.Connection(); }
        /// <summary>
        /// Clearing again here keeps this class's fixtures from reaching the next test class in the
        /// collection.
        /// </summary>
        public void Dispose() { Player.Reset(); Fixture.ClearFixtures(); }

        [Fact]
        public void TimeAndDateAreShownInGermanFormatEverySecond()
        {
            // The root stays inactive until the text component is injected, so the updater never
            // runs without it.
            var go = SceneFields.InactiveRoot("Clock");
            var text = go.AddComponent<TextMeshProUGUI>();
            go.AddComponent<TimeDateUpdater>().With("textMeshProComponent", text);
            go.SetActive(true);
            Player.Step(0.02f);
            // The updater writes two lines: the time first, such as 14:05:09, then the date as
            // day, month and four-digit year separated by dots.
            string[] lines = text.text.Split('\n');
            Assert.Matches(@"^\d\d:\d\d:\d\d$", lines[0]);
            Assert.Equal(DateTime.Now.ToString("dd.MM.yyyy"), lines[1]);
        }
    
        [Fact]
        public void DiskCachePathPanelSavesAWritableFolderAndRejectsOthers()
        {
            // The panel reads its default path from DataCacheManager.instance, so the manager has
            // to exist before the panel is activated.
            new GameObject("DataCacheManager").AddComponent<DataCacheManager>();
            GameObject panel = SceneFields.InactiveRoot("PathChanger");
            // Local helper that adds a Button on a named child of the panel.
            UnityEngine.UI.Button Btn(string n) => panel.Child(n).AddComponent<UnityEngine.UI.Button>();
            UnityEngine.UI.Button def = Btn("Default"), cancel = Btn("Cancel"), save = Btn("Save");
            var input = panel.Child("Input").AddComponent<TMP_InputField>();
            var feedback = panel.Child("Feedback").AddComponent<TextMeshProUGUI>();
            panel.AddComponent<PathChangerUI>().With("button_Default", def).With("button_Cancel", cancel).With("button_Save", save)
                .With("inputField_DiskCachePath", input).With("feedbackText", feedback);
            panel.SetActive(true);
            Player.Step(0.02f);
            // After one step the input field shows the manager's default cache path.
            string defaultPath = DataCacheManager.instance.GetDefaultDiskCachePath();
            Assert.Equal(defaultPath, input.text);

            // A plain file at this path is not a writable directory, so saving reports the error
            // in the feedback text and leaves the panel open.
            string blocked = System.IO.Path.Combine(Application.persistentDataPath, "a-file");
            System.IO.File.WriteAllText(blocked, "");
            input.text = blocked;
            save.onClick.Invoke();
            Assert.StartsWith("Directory is not writable", feedback.text);
            Assert.True(panel.activeSelf);

            string folder = System.IO.Path.Combine(Application.persistentDataPath, "cache2");
            input.text = folder;
            // Once a path other than the default is entered, the Default button is enabled.
            Assert.True(def.interactable);
            save.onClick.Invoke();
            // A successful save updates the manager, stores the path in PlayerPrefs under
            // "DiskCachePath" and closes the panel.
            Assert.Equal(folder, DataCacheManager.instance.diskCachePath);
            Assert.Equal(folder, PlayerPrefs.GetString("DiskCachePath"));
            Assert.False(panel.activeSelf);
        }
    
        [Fact]
        public void QuizShowsTheRightAnswerGreenAndClearsAnswersWhenShown()
        {
            // The quiz stays inactive until its answers and right answer are set, so QuizManager
            // starts with the full list.
            GameObject quiz = new GameObject("Quiz", typeof(RectTransform));
            quiz.SetActive(false);
            var manager = Offline.Local(quiz.AddComponent<QuizManager>(), "Quiz");
            IxsaRa.UI.UIToggle Answer(string n)
            {
                GameObject a = quiz.Child(n);
                // Each answer starts switched on, so the test can see that showing the quiz clears
                // it.
                a.AddComponent<UnityEngine.UI.Toggle>().isOn = true;
                // The Background child carries the Image that the quiz colours.
                a.Child("Background").AddComponent<UnityEngine.UI.Image>();
                return Offline.Local(a.AddComponent<IxsaRa.UI.UIToggle>(), n);
            }
            var right = Answer("A1");
            var wrong = Answer("A2");
            manager.answers.AddRange(new[] { right, wrong });
            manager.rightAnswer = right;
            quiz.SetActive(true);
            Player.Step(0.02f);

            // One step after activation the right answer's background is green and the wrong one's
            // is red, and both toggles are off.
            Assert.Equal(Color.green, right.transform.Find("Background").GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(Color.red, wrong.transform.Find("Background").GetComponent<UnityEngine.UI.Image>().color);
            Assert.False(right.GetComponent<UnityEngine.UI.Toggle>().isOn);
            Assert.False(wrong.GetComponent<UnityEngine.UI.Toggle>().isOn);
        }
    
        [Fact]
        public void AnnotationTakesItsIdAndHangsUnderItsParentFixture()
        {
            // The Fixture component is what lets the annotation find the table by name; the table
            // sits at (1, 0, 2).
            var table = new GameObject("Table");
            table.AddComponent<Fixture>();
            table.transform.position = new Vector3(1, 0, 2);
            GameObject go = SceneFields.InactiveRoot("UIAnnotation");
            var editor = go.AddComponent<AnnotationEditor>();
            var annotation = Offline.Local(go.AddComponent<UIAnnotation>(), "UIAnnotation");
            go.SetActive(true);
            Player.Step(0.02f);

            annotation.SetAnnotationID(7);
            // The annotation passes its ID on to the AnnotationEditor on the same object.
            Assert.Equal(7, editor.GetID());
            annotation.SetParentGameObject("Table");
            // Parenting inserts a "ScaleCompensation" object between the annotation and the table,
            // and the annotation moves onto the table's position (1, 0, 2).
            Assert.Equal("ScaleCompensation", go.transform.parent.name);
            Assert.Same(table.transform, go.transform.parent.parent);
            Assert.Equal(new Vector3(1, 0, 2), go.transform.position);

        }
    }
}
