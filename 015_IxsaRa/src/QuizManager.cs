using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Utility;
using IxsaRa.UI;
using IxsaRa.Core;
using TelneMex;

/// <summary>
/// Shows a quiz's answer toggles, with the right answer coloured green and the others red.
/// </summary>
public class QuizManager : TelneMex.NetworkHierarchyObject
{
    public List<UIToggle> answers = new List<UIToggle>(); //list of answers of the quiz
    public UIToggle rightAnswer;

    protected override void Start()
    {        
        ColorAnswers();
        base.Start();
    }

    protected override void OnEnable()
    {
        foreach (UIToggle answer in answers)
        {
            // Each time the quiz is shown again, every answer is unticked.
            answer.GetComponent<Toggle>().isOn = false;
        }
        base.OnEnable();
    }

    //change the color of all answers: right or wrong
    private void ColorAnswers()
    {
        foreach (UIToggle answer in answers)
        {
            // Each answer must have a child named Background with an Image, or the colour line
            // fails.
            GameObject BackGround = Utility.FindRecursive(answer.gameObject, "Background");

            if (answer == this.rightAnswer)
                BackGround.GetComponent<Image>().color = Color.green;
            else
                BackGround.GetComponent<Image>().color = Color.red;
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Rebuilds the layout every frame so the size follows changing content.
        LayoutRebuilder.ForceRebuildLayoutImmediate(this.GetComponent<RectTransform>());
    }
}
