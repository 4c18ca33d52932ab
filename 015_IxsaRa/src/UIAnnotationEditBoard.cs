using UnityEngine;
using TelneMex;

public class UIAnnotationEditBoard : NetworkBehaviourCollection
{
    protected GameObject annotation;
    protected NetworkProperty<int> annotationID;

    protected override void Awake()
    {
        annotationID = new NetworkProperty<int>(ApplyAnnotationID);
        AddProperty("annotationID", annotationID);
        base.Awake();
    }

    protected virtual void ApplyAnnotationID(int value)
    {
        // annotation must be set before the id arrives, or this line fails.
        AnnotationEditor editor = annotation.GetComponent<AnnotationEditor>();
        EditBoard board = GetComponent<EditBoard>();
        editor.SetEditBoard(gameObject);
        if (board.CloseButton)
        {
            // A listener is added every time the id is applied, so repeated ids stack close
            // handlers.
            board.CloseButton.onClick.AddListener(() =>
            {
                editor.ApplyEditBoardVisibility(false);
            });
        }
    }

    public int GetAnnotationID()
    {
        return annotationID.Get();
    }

    public void SetAnnotationID(int value)
    {
        TakeOwnership();
        annotationID.SetIfChanged(value);
    }
}
