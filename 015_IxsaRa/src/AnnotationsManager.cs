using System;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;
using IxsaRa.Database;
using TelneMex;
using IxsaRa.UI;

/// <summary>
/// Base for managers that load, create, save and delete one kind of annotation for a scene, with
/// visibility shared over the network and editing gated by a permission flag.
/// </summary>
public abstract class AnnotationsManager : NetworkObject
{
    public NetworkProperty<VisibilityState> annotationsVisibilityState;
    public Range<float>? visibilityRange;
    protected bool editable;
    protected bool editMode = false;
    protected string sceneId;
    protected bool initialized = false;
    protected Database db;

    public enum VisibilityState
    {
        Off,
        On,
        SizeDependent,
        Unknown
    }

    public UnityEvent<VisibilityState> visibilityChange = new UnityEvent<VisibilityState>();

    public UnityEvent<bool> ChangeEditMode = new UnityEvent<bool>();
    protected UnityEvent<bool> ChangeEditability = new UnityEvent<bool>();

    protected abstract void LoadAnnotations(string sceneId, bool editPermission);

    protected abstract GameObject CreateLabel(Annotation annotation);
    public abstract void UpdateAnnotationJson(int id);
    public abstract void DeleteAnnotationFromDataBase(int id);
    public abstract void Clear();
    public abstract Annotation GetAnnotationJsonById(int id);
    public abstract void RemoveAnnotation(Annotation annotation);
    protected abstract Annotation ConstructAnnotationJson(GameObject annotationGameObject);
    public abstract void RegisterNewAnnotation(GameObject annotationGameObject);


    protected override void Awake()
    {
        // The property must be built and registered before base.Awake so the network layer sees
        // it; remote changes arrive through UpdateAnnotationsVisibilityState.
        annotationsVisibilityState = new NetworkProperty<VisibilityState>(UpdateAnnotationsVisibilityState, VisibilityState.Off);
        AddProperty("annotationsVisibilityState", annotationsVisibilityState);
        // Find Database
        db = GameObject.Find("Database").GetComponent<Database>();

        base.Awake();
    }

    protected virtual void UpdateAnnotationsVisibilityState(VisibilityState state)
    {
        visibilityChange.Invoke(state);
    }

    public void SetVisibilityState(VisibilityState state)
    {
        // Ownership is taken first so the Set is accepted and sent to every user, not only applied
        // locally.
        TakeOwnership();
        annotationsVisibilityState.Set(state);
    }

    public VisibilityState GetVisibilityState()
    {
        return annotationsVisibilityState.Get();
    }

    /// <summary>
    /// Runs the load once; later calls are ignored until a subclass Clear resets the flag.
    /// </summary>
    public void Init(string sceneId, bool editPermission)
    {
        if (!initialized)
        {
            LoadAnnotations(sceneId, editPermission);
            initialized = true;
        }
    }

    protected void CreateAnnotation(Annotation annotation)
    {
        GameObject annotationGameObject = CreateLabel(annotation);
        SetEditability(annotationGameObject);
    }

    /// <summary>
    /// Each call adds listeners again, so calling it twice on the same object makes every editor
    /// event fire twice.
    /// </summary>
    public virtual void SetEditability(GameObject annotationGameObject)
    {
        AnnotationEditor annotationEditor = annotationGameObject.GetComponent<AnnotationEditor>();

        ChangeEditability.AddListener(annotationEditor.UpdateEditability);
        // The current state is pushed right away because the events only reach editors on later
        // changes.
        annotationEditor.UpdateEditability(editable);

        ChangeEditMode.AddListener(annotationEditor.SetEditMode);
        annotationEditor.SetEditMode(editMode);

        annotationEditor.updateAnnotation.AddListener(UpdateAnnotationJson);
        annotationEditor.deleteAnnotation.AddListener(DeleteAnnotationFromDataBase);
    }

    public bool GetEditMode()
    {
        return editMode;
    }

    /// <summary>
    /// Without edit permission the request is silently dropped and editMode stays unchanged.
    /// </summary>
    public void EnableEditing(bool flag)
    {
        if (editable)
        {
            editMode = flag;
            ChangeEditMode.Invoke(flag);
        }
    }

    public void SetLatestVisibilityRange(Range<float> range)
    {
        visibilityRange = range;
    }

    public Range<float>? GetLatestVisibilityRange()
    {
        return visibilityRange;
    }

    /// <summary>
    /// Expects the id to exist; an unknown id gives null and fails on GetUIElement after
    /// RemoveAnnotation is called with null.
    /// </summary>
    public void DestroyAnnotation(int id)
    {
        Annotation JsonObject = GetAnnotationJsonById(id);
        RemoveAnnotation(JsonObject);

        if (JsonObject.GetUIElement() != null)
        {
            Destroy(JsonObject.GetUIElement());
        }
    }
}
