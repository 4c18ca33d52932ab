using UnityEngine;
using IxsaRa.UI;

/// <summary>
/// Selecting this toggle shows one panel and hides the other. Deselecting it changes neither panel.
/// </summary>
public class QuizAnswers : MonoBehaviour
{
    public GameObject enablePanel; // Reference to the panel GameObject
    public GameObject disablePanel;
    // Start is called before the first frame update
    void Start()
    {
        base.GetComponent<UIToggle>().onValueChanged.AddListener(AnswerSelected);
    }

    void AnswerSelected(bool selected)
    {
        if(selected){
            enablePanel.SetActive(true);
            disablePanel.SetActive(false);
        }
    }
}
