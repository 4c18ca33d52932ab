/*
 * Shows one error message across several copies of a panel, handling every listed panel, text and
 * close button the same way. Panels are hidden in Awake, UpdateErrorText writes the same string to
 * every text, OpenPanel shows or hides all panels together, and each close button hides them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ErrorPopupUI : MonoBehaviour
{

    [SerializeField]
    private List<GameObject> errorPanel;

    [SerializeField]
    private List<TMP_Text> errorText;

    [SerializeField]
    private List<Button> closeButton;

    private void Awake()
    {
        OpenPanel(false);
    }

    public void UpdateErrorText(string newText)
    {
        foreach(TMP_Text text in errorText)
        {
            text.text = newText;
        }
    }

    private void Update()
    {

    }

    private void Start()
    {
        foreach(Button btn in closeButton)
        {
            btn.onClick.AddListener(() => {OpenPanel(false);});
        }
    }

    public void OpenPanel(bool open)
    {
        foreach(GameObject panel in errorPanel)
        {
            panel.SetActive(open);
        }
        
    }
}
