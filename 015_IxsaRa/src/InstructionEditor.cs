using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;
using WebSocketSharp;

/// <summary>
/// Editor for multi-page instructions; page add and delete take ownership so the change is shared.
/// </summary>
public class InstructionEditor : AnnotationEditor
{
    public UIButton DeletePage;
    public UIButton AddPage;
    private UIInstruction UIInstruction;
    public GameObject scrollView;
    public GameObject editFooter;
    protected override void Awake()
    {
        UIInstruction = GetComponent<UIInstruction>();
        AddPage.GetComponent<Button>().onClick.AddListener(() =>
        {
            UIInstruction.TakeOwnership();
            UIInstruction.CreateNewPage();
        });

        DeletePage.GetComponent<Button>().onClick.AddListener(() =>
        {
            UIInstruction.TakeOwnership();
            UIInstruction.DeletePage();
        });

        UIInstruction.updatePageEvent.AddListener((bool a) =>
        {
            CheckNewPage();
        });
        
        base.Awake();
    }

    /// <summary>
    /// In edit mode empty fields get placeholders so the page can still be selected and edited.
    /// </summary>
    private void CheckNewPage()
    {
        if (editMode)
        {
            if (UIInstruction.GetPropertyValueAsString("title").IsNullOrEmpty())
            {
                // Assumes texts[0] is the title and texts[1] the body.
                texts[0].GetComponent<TMP_Text>().text = "Text PlaceHolder";
            }

            if (UIInstruction.GetPropertyValueAsString("text").IsNullOrEmpty())
            {
                texts[1].GetComponent<TMP_Text>().text = "Text PlaceHolder";
            }

            if (UIInstruction.GetPropertyValueAsString("image").IsNullOrEmpty())
            {
                Sprite defaultTexture = Resources.Load<Sprite>("Textures/Icons/ImagePlaceholder");
                images[0].GetComponent<Image>().sprite = defaultTexture;
                images[0].SetActive(true);
            }
        }
    }

    public override void ValueChange(string newText, GameObject editedText)
    {
        base.ValueChange(newText, editedText);
    }
    protected override void FinishImageEditing(GameObject textInput, GameObject editedImage)
    {
        editedImage.SetActive(true);
        inputField = FindRecursive(textInput, "InputField");

        base.FinishImageEditing(textInput, editedImage);
        // Saves after each image edit so the page data follows the screen.
        GetComponent<UIInstruction>().UpdatePageJson();
    }


    protected override void FinishEditing(GameObject textInput, GameObject editedText, Color backgroundColor)
    {
        //CHECK IF THE TEXTFIELD IS EMPTY -> PLACEHOLDER TEXT
        if (editedText.GetComponentInChildren<TMP_Text>().text.IsNullOrEmpty())
        {
            editedText.GetComponentInChildren<TMP_Text>().text = "Text Placeholder";
        }

        //SET EDIT MODE OFF
        base.FinishEditing(textInput, editedText, backgroundColor);
        GetComponent<UIInstruction>().UpdatePageJson();
    }

    public override void SetEditMode(bool flag)
    {
        base.SetEditMode(flag);
        editFooter.SetActive(flag);
        GetComponent<UIInstruction>().RebuildLayout();
    }

    protected override void StartEditingText()
    {
        base.StartEditingText();
        //SCROLLING DURING TEXT EDITING
        if (editedText.transform.parent.name == "BodyText")
        {
            StartCoroutine(ScrollDown(scrollView));
            RebuildLayout();
        }
    }

    IEnumerator ScrollDown(GameObject uIScrollView)
    {
        // Waits briefly so the layout updates before the scroll is set.
        yield return new WaitForSeconds(.1f);
        scrollView.GetComponent<ScrollRect>().normalizedPosition = new Vector2(0, 0);
    }

    public bool GetEditMode()
    {
        return editMode;
    }
}
