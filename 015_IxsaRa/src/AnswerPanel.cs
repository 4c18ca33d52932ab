using TelneMex;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Answer page of a quiz that returns to the quiz panel when the synced flag turns true.
/// </summary>
public class AnswerPanel : NetworkHierarchyObject
{
    public NetworkProperty<bool> backToQuizBool;
    public Button backToQuiz;
    public GameObject QuizPanel;

    private bool newQuiz;
    private int counter;


    protected override void Awake()
    {
        backToQuiz.onClick.AddListener(BackToQuiz);
        backToQuizBool = new NetworkProperty<bool>(ApplyBackToQuizBool, false);
        AddProperty("backToQuizBool", backToQuizBool);
        newQuiz = true;

        base.Awake();
    }

    private void ApplyBackToQuizBool(bool value)
    {
        // The first few frames after Awake are ignored so that a true value already stored on the
        // network does not close the panel as it appears.
        if (value && !newQuiz)
        {
            QuizPanel.SetActive(true);
            gameObject.SetActive(false);
        }
    }

    private void BackToQuiz()
    {
        TakeOwnership();
        backToQuizBool.Set(true);
    }

    /// <summary>
    /// The layout is rebuilt every frame; after more than four frames the panel counts as settled.
    /// </summary>
    private void Update()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
        if (counter > 3)
        {
            newQuiz = false;
        }
        counter++;
    }
}
