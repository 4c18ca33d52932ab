using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Base of the in-place editors of an annotation (label, content frame, instruction): switches the
/// annotation between viewing and editing (edit board shown only while editing and allowed), takes
/// typed text into the edited field, and asks its manager to save (updateAnnotation) or delete
/// (deleteAnnotation) the annotation by id.
/// </summary>
public class AnnotationEditor : MonoBehaviour
{
    public UnityEvent<int> updateAnnotation = new UnityEvent<int>();
    public UnityEvent<int> deleteAnnotation = new UnityEvent<int>();

    // Text and image fields of the annotation that can be edited.
    public List<GameObject> texts = new List<GameObject>();
    public List<GameObject> images = new List<GameObject>();

    protected bool editMode = false;
    protected bool editable = false;
    protected GameObject inputField;
    protected GameObject editedText;
    protected GameObject editBoard;
    private int id;

    protected virtual void Awake()
    {
    }

    public virtual void OnDestroy()
    {
        updateAnnotation.RemoveAllListeners();
        deleteAnnotation.RemoveAllListeners();
    }

    public int GetID() => id;

    public void SetID(int value)
    {
        id = value;
    }

    public void SetEditBoard(GameObject board)
    {
        editBoard = board;
        editBoard.SetActive(editMode);
    }

    /// <summary>Edit permission from the manager; losing it ends editing.</summary>
    public void UpdateEditability(bool flag)
    {
        editable = flag;
        if (!flag && editMode)
        {
            SetEditMode(false);
        }
    }

    /// <summary>Editing is switched on only when allowed; the edit board follows the mode.</summary>
    public virtual void SetEditMode(bool flag)
    {
        editMode = flag && editable;
        if (editBoard != null)
        {
            editBoard.SetActive(editMode);
        }
    }

    /// <summary>Shows or hides the edit board; it is shown only while editing.</summary>
    public void ApplyEditBoardVisibility(bool flag)
    {
        if (editBoard != null)
        {
            editBoard.SetActive(flag && editMode);
        }
    }

    /// <summary>A newly created annotation opens directly in edit mode.</summary>
    public void CreateEditing()
    {
        SetEditMode(true);
    }

    /// <summary>Typed text goes straight into the edited field.</summary>
    public virtual void ValueChange(string newText, GameObject editedText)
    {
        this.editedText = editedText;
        TMP_Text text = editedText.GetComponentInChildren<TMP_Text>();
        if (text != null)
        {
            text.text = newText;
        }
    }

    protected virtual void StartEditingText()
    {
        if (inputField != null)
        {
            inputField.SetActive(true);
        }
    }

    /// <summary>Closes the text input, shows the edited field again and saves.</summary>
    protected virtual void FinishEditing(GameObject textInput, GameObject editedText, Color backgroundColor)
    {
        textInput.SetActive(false);
        editedText.SetActive(true);
        this.editedText = null;
        UpdateAnnotationJson();
    }

    /// <summary>Closes the image URL input and saves.</summary>
    protected virtual void FinishImageEditing(GameObject textInput, GameObject editedImage)
    {
        textInput.SetActive(false);
        UpdateAnnotationJson();
    }

    protected GameObject FindRecursive(GameObject parent, string name)
    {
        return IxsaRa.Utility.Utility.FindRecursive(parent, name);
    }

    /// <summary>UI layout is recomputed by the UI system; nothing to do here.</summary>
    protected void RebuildLayout()
    {
    }

    public void UpdateAnnotationJson()
    {
        updateAnnotation.Invoke(id);
    }

    public void DeleteAnnotation()
    {
        deleteAnnotation.Invoke(id);
    }
}
