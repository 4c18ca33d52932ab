using UnityEngine;
using IxsaRa.Core;
using IxsaRa.Database;

using UnityEngine.Events;
using System;
using System.Linq;
using static AnnotationsManager;
using Vuplex.WebView;
using System.Collections.Generic;
using TelneMex;

/// <summary>
/// Singleton pattern. Class extends AnnotationsManager and manages UILabelAnnotations and their resources.
/// </summary>
public class LabelAnnotationsManager : AnnotationsManager
{
    //stores LabelAnnotations in Json format
    private LabelAnnotationList annotationList = new LabelAnnotationList();
    //stores the UILabelAnnotation prefabs
    public List<Canvas> annotationLabelPrefabs;
    /// <summary>
    /// Colour picked most recently, kept so new labels can reuse it.
    /// </summary>
    private Color latestDesign;

    protected RESTDatabase<LabelAnnotation> annotationsDB; //object that sends web requests to database

    public static LabelAnnotationsManager instance { get; private set; }

    public UnityEvent<Color> latestDesignChanged = new UnityEvent<Color>();

    // Awake is called when the script instance is being loaded
    protected override void Awake()
    {
        // If there is an instance, and it's not me, delete myself.
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        instance = this;

        base.Awake();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    // ########################################### DATABASE ###########################################

    /// <summary>
    /// Load label annotations from database.
    /// </summary>
    /// <param name="sceneId">chapter id</param>
    /// <param name="editPermission">true if user has edit permission. Otherwise, false.</param>
    protected override void LoadAnnotations(string sceneId, bool editPermission)
    {
        this.editable = editPermission;
        this.sceneId = sceneId;
        annotationsDB = new RESTDatabase<LabelAnnotation>(this.db, "/api/scenes/" + sceneId + "/labelAnnotation/");
        // Only the scene owner loads and creates the labels; other participants only wire
        // editability for labels already in the local list.
        if (SceneManager.instance.IsOwnedByMe())
        {
            annotationsDB.List((RESTObjectList<LabelAnnotation> result, string error) =>
            {
                // On failure the list stays as it was and no labels are created.
                if (error != null) { Debug.LogError("Retriving label annotations list from the database failed: " + error); return; }
                Debug.Log("label annotations are loaded: " + result.list.Count);
                annotationList.list = result.list;
                CreateAnnotations();
            });
        }
        else
        {
            foreach (Annotation annotation in annotationList.list)
            {
                SetEditability(annotation.GetUIElement());
            }
        }
        ChangeEditability?.Invoke(editable);
    }

    /// <summary>
    /// Create all annotations of type UILabelAnnotation available in the current scene.
    /// </summary>
    private void CreateAnnotations()   
    {
        List<LabelAnnotation> annotations = annotationList.list;

        for (int i = 0; i < annotations.Count; i++)
            CreateAnnotation(annotations[i]);        
    }

    // ########################################### LABEL ###########################################

    // instantiates the annotation prefab from the json object
    protected override GameObject CreateLabel(Annotation annotationJson)
    {
        LabelAnnotation annotation = annotationJson as LabelAnnotation;
        // Every label uses the first prefab in the list, so the list must hold at least one entry.
        Canvas labelAnnotation = UnityEngine.Object.Instantiate(annotationLabelPrefabs[0], annotation.position, Quaternion.Euler(annotation.rotation));
        UILabelAnnotation uiAnnotation = labelAnnotation.GetComponent<UILabelAnnotation>();
        // Text is set right away, but the remaining properties wait for the label's ready event so
        // the network properties exist before they are set.
        uiAnnotation.SetPropertyValueFromString("text", annotation.text);
        uiAnnotation.ready.AddListener(() =>
        {
            uiAnnotation.SetBillboard(annotation.billboard);
            uiAnnotation.SetScale(annotation.scale);
            uiAnnotation.SetAnnotationID(annotation.id); // so it does not get changed in the UIAnnotation script
            uiAnnotation.SetDesign(annotation.color);
            uiAnnotation.SetParentGameObject(annotation.gameObject);
            uiAnnotation.SetRayStartingPosition(annotation.rayStartingPosition);
            uiAnnotation.SetVisibilityRange(annotation.visibilityRange);
        });
        // The label object is linked to its entry now, before ready fires, so lookups by
        // GameObject work straight away.
        annotation.SetUIElement(labelAnnotation.gameObject);

        return labelAnnotation.gameObject;
    }

    public override void RegisterNewAnnotation(GameObject annotationGameObject)
    {
        LabelAnnotation labelJson = ConstructAnnotationJson(annotationGameObject) as LabelAnnotation;
        SetEditability(annotationGameObject);
        annotationList.list.Add(labelJson);
    }

    /// <summary>
    /// Matches by GameObject reference, so a destroyed or replaced label is no longer found.
    /// </summary>
    public LabelAnnotation GetAnnotationJson(GameObject annotationLabel)
    {
        foreach (LabelAnnotation LabelAnnotationJson in annotationList.list)
        {
            if (annotationLabel == LabelAnnotationJson.GetUIElement())
                return LabelAnnotationJson;
        }
        return null;
    }

    public override void UpdateAnnotationJson(int id)
    {
        LabelAnnotation annotation = GetAnnotationJsonById(id) as LabelAnnotation;
        if (annotation == null)
            return;

        GameObject labelAnnotation = annotation.GetUIElement();
        // Unlike the instruction manager, this builds a new entry instead of updating the stored
        // one, so the list keeps the old values and only the server gets the new ones.
        annotation = ConstructAnnotationJson(labelAnnotation) as LabelAnnotation;
        annotationsDB.Update(annotation.id.ToString(), annotation, (LabelAnnotation updatedAnnotation, string error) => {
            if (error != null) { Debug.Log("Error updating annotation: " + error); return; }
            Debug.Log("Annotation save system: annotation json is updated" + updatedAnnotation.id);
        });
    }

    public void CreateNewAnnotationJson(GameObject annotationLabel, bool distributed = false)
    {
        LabelAnnotation newAnnotation = ConstructAnnotationJson(annotationLabel) as LabelAnnotation;
        // The label is added to the list only after the server assigns an id; if the request
        // fails, the label object is destroyed.
        annotationsDB.Add(newAnnotation, (LabelAnnotation annotation, string error) =>
        {
            if (error != null)
            {
                Debug.Log("Error creating annotation: " + error);
                Destroy(annotationLabel);
                return;
            }
            int id = annotation.id;
            newAnnotation.id = id;
            annotationLabel.GetComponent<UIAnnotation>().SetAnnotationID(id);
            SetEditability(annotationLabel);
            annotationList.list.Add(newAnnotation);
            // The new label opens in edit mode so the user can place it at once.
            annotationLabel.GetComponent<AnnotationEditor>().SetEditMode(true);
        });
    }

    protected override Annotation ConstructAnnotationJson(GameObject annotationGameObject)
    {
        UILabelAnnotation annotationComponent = annotationGameObject.GetComponent<UILabelAnnotation>();
        LabelAnnotation annotation = new LabelAnnotation
        {
            position = annotationGameObject.transform.localPosition, // portal position instead of portal origin position
            rotation = new Vector3(annotationGameObject.transform.localEulerAngles.x, annotationGameObject.transform.localEulerAngles.y, annotationGameObject.transform.localEulerAngles.z),
            color = annotationComponent.GetDesign(),
            scale = annotationComponent.GetScale(),
            billboard = annotationComponent.GetBillboard(),
            gameObject = annotationComponent.GetParentGameObject(),
            id = annotationComponent.GetAnnotationID(),
            rayStartingPosition = annotationComponent.GetRayStartingPosition(),
            visibilityRange = annotationComponent.GetVisibilityRange(),
            text = annotationComponent.GetPropertyValueAsString("text")
        };
        annotation.SetUIElement(annotationGameObject);
        return annotation;
    }

    public override void Clear()
    {
        if (initialized)
        {
            if (annotationList != null)
            {
                if (annotationList.list != null)
                {
                    foreach (LabelAnnotation annotation in annotationList.list)
                    {
                        if (annotation.GetUIElement() != null)
                        {
                            Destroy(annotation.GetUIElement());
                        }
                    }
                    annotationList.list = new List<LabelAnnotation>();
                    initialized = false;
                    // Listeners on ready are dropped as well, so a later load starts without
                    // leftover callbacks.
                    ready.RemoveAllListeners();
                }
            }
        }
    }

    public override void DeleteAnnotationFromDataBase(int id)
    {
        annotationsDB.Delete(id.ToString(), (string annotation, string error) => {
            if (error != null) { Debug.Log(error); return; }
        });
    }

    public override void RemoveAnnotation(Annotation annotation)
    {
        annotationList.list.Remove(annotation as LabelAnnotation);
    }

    public void SetLatestDesign(Color value)
    {
        latestDesign = value;
    }

    public Color GetLatestDesign()
    {
        return latestDesign;
    }

    public void ChangeVisibilityState()
    {
        // Unknown becomes On, On becomes Off, and Off becomes On again, so labels can be
        // switched back on from Off.
        if (annotationsVisibilityState.Get() == VisibilityState.Unknown)
            SetVisibilityState(VisibilityState.On);
        else if (annotationsVisibilityState.Get() == VisibilityState.On)
            SetVisibilityState(VisibilityState.Off);
        else
            SetVisibilityState(VisibilityState.On);
    }

    public override Annotation GetAnnotationJsonById(int annotationId)
    {
        // Assumes the list is not null, unlike the instruction manager, which checks first.
        foreach (LabelAnnotation annotation in annotationList.list)
        {
            if (annotationId == annotation.id)
                return annotation;
        }
        return null;
    }
}
