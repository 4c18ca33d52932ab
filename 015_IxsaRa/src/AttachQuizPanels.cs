using TelneMex;
using UnityEngine;

/// <summary>
/// Places the quiz panels on the monitor and resets them to the first page when enabled again.
/// </summary>
public class AttachQuizPanels : MonoBehaviour
{
    private bool init;

    private void OnEnable()
    {
        Refresh();
    }

    public void Refresh()
    {
        // The callback may run later, whenever the fixture is found.
        Fixture.Reference<Transform>("computer_monitor_lowpoly_model", delegate (Transform go) {
            transform.SetParent(go, false);
            transform.localPosition = new Vector3(0f, 1.45f, -0.23f);
            // The raw quaternion is not a 180 degree Euler rotation; Unity normalises it, so
            // change it with care.
            transform.localRotation = new Quaternion(0f, 180f, 0f, 0f);
            transform.localScale = new Vector3(0.03f, 0.03f, 0.03f);
        });

        // Skipped on the first enable so the startup page state is kept.
        if (init)
        {
            // Always show the first page of the quiz.
            AnswerPanel[] ap = gameObject.GetComponentsInChildren<AnswerPanel>(true);
            foreach (var item in ap)
            {
                item.gameObject.SetActive(false);
            }
            QuizManager qm = gameObject.GetComponentInChildren<QuizManager>(true);
            if (qm)
            {
                qm.gameObject.SetActive(true);
            }
        }

        init = true;
    }
}
