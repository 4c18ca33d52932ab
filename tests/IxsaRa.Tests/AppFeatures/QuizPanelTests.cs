/*
 * Builds a quiz inside the hall: a monitor object, and an inactive QuizPanels root that holds a
 * question page and an answer page with a back button, both registered in the room, with
 * AttachQuizPanels on the root. The test checks that the root is moved under the monitor with a
 * fixed local pose. It then checks that the back button swaps the pages and sets the answer
 * panel's shared flag, and that turning the root off and on again shows the question page.
 */
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using TelneMex;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    [Collection("Engine")]
    public class QuizPanelTests : UiScene
    {
        [Fact]
        public void QuizPanelsSitOnTheMonitorTheAnswerLeadsBackAndReopeningStartsAtTheQuestion()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var monitor = new GameObject("computer_monitor_lowpoly_model");
            monitor.transform.position = new Vector3(3, 0, 1);
            monitor.AddComponent<Fixture>();
            var root = Node("QuizPanels");
            // The root is kept inactive until the pages and references are wired, so nothing on it
            // starts half set up.
            root.SetActive(false);
            var question = Node("Question", root.transform);
            MachineDisplayTests.InRoom<QuizManager>(question, "Quiz");
            var answerGo = Node("Answer", root.transform);
            answerGo.SetActive(false);
            var back = Node("Back", answerGo.transform).AddComponent<Button>();
            var answer = MachineDisplayTests.InRoom<AnswerPanel>(answerGo, "QuizAnswer");
            answer.backToQuiz = back;
            answer.QuizPanel = question;
            root.AddComponent<AttachQuizPanels>();
            root.SetActive(true);
            Assert.True(host.Until(() => root.transform.parent == monitor.transform, 100));
            // Comparing one tuple checks the local position and the scale together.
            Assert.Equal((new Vector3(0, 1.45f, -0.23f), new Vector3(0.03f, 0.03f, 0.03f)), (root.transform.localPosition, root.transform.localScale));

            question.SetActive(false); // the user answered: the answer page shows
            answerGo.SetActive(true);
            Assert.True(host.Until(answer.IsReady));
            Frames(5);
            back.onClick.Invoke();
            Assert.True(host.Until(() => question.activeSelf && !answerGo.activeSelf, 50));
            Assert.True(answer.backToQuizBool.Get());

            answerGo.SetActive(true);
            question.SetActive(false);
            root.SetActive(false); // the panels are put away on the answer page and shown again
            root.SetActive(true);
            Assert.True(question.activeSelf);
            Assert.False(answerGo.activeSelf);
        }
    }
}
