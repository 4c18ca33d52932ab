using UnityEngine;
using WebSocketSharp;

public class ContentFrameEditor : AnnotationEditor
{
    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// An empty field gets placeholder text so the frame never shows blank.
    /// </summary>
    protected override void FinishEditing(GameObject textInput, GameObject editedText, Color backgroundColor)
    {
        //CHECK IF THE TEXTFIELD IS EMPTY -> PLACEHOLDER TEXT
        if (editedText.GetComponentInChildren<TMPro.TMP_Text>().text.IsNullOrEmpty())
        {
            editedText.GetComponentInChildren<TMPro.TMP_Text>().text = "Text Placeholder";
        }

        //SET EDIT MODE OFF
        base.FinishEditing(textInput, editedText, backgroundColor);
    }
}
