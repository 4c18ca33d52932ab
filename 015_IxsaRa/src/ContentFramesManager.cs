using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxsaRa.Core;
using IxsaRa.Database;
using TelneMex;

/// <summary>
/// Single instance manager for content frames stored under the scene's contentFrame endpoint.
/// </summary>
public class ContentFramesManager : AnnotationsManager
{
    private annotationList annotationList = new annotationList();
    public GameObject contentFramePrefab;
    public float latestSize = 60;
    public float latestTextFont = 5;
    public float latestTitleFont = 7;

    protected RESTDatabase<ContentFrameAnnotation> annotationsDB;
    public static ContentFramesManager instance { get; private set; }

    protected override void Awake()
    {
        if (instance != null && instance != this)
        {
            // Only the component is removed; the GameObject of the duplicate stays.
            Destroy(this);
            return;
        }
        else
        {
            instance = this;
        }

        base.Awake();
    }

    private void CreateAnnotations()
    {
        List<ContentFrameAnnotation> list = annotationList.list;
        for (int i = 0; i < list.Count; i++)
        {
            ContentFrameAnnotation annotation = list[i];
            CreateAnnotation(annotation);
        }        
    }

    /// <summary>
    /// The scene owner fetches and builds frames; other users only hook up editors for frames
    /// already in the list.
    /// </summary>
    protected override void LoadAnnotations(string sceneId, bool editPermission)
    {
        // Load annotations from the web endpoint
        this.editable = editPermission;
        this.sceneId = sceneId;
        annotationsDB = new RESTDatabase<ContentFrameAnnotation>(db, "/api/scenes/" + sceneId + "/contentFrame/");


        if (SceneManager.instance.IsOwnedByMe())
        {
            // The callback runs later, while the ChangeEditability call below runs at once; frames
            // built in the callback get the state through SetEditability.
            annotationsDB.List((result, error) =>
            {
                if (error != null)
                {
                    // On failure the list stays as it was and no frames are built.
                    Debug.Log("error: " + error);
                    return;
                }
                this.annotationList.list = result.list;
                CreateAnnotations();                
            });
            
        }
        else
        {
            foreach (ContentFrameAnnotation item in annotationList.list)
            {
                Debug.Log("set editability to content frame " + item.id + editable + editMode);
                SetEditability(item.GetUIElement());
            }
            
        }
        ChangeEditability.Invoke(editable);

    }

    /// <summary>
    /// Only scene content is set now; ID, scale, range and font sizes are applied once the frame
    /// raises ready, since they would not stick earlier.
    /// </summary>
    protected override GameObject CreateLabel(Annotation annotation)
    {
        ContentFrameAnnotation contentFrame = annotation as ContentFrameAnnotation;

        // Instantiate a new label
        GameObject label = Instantiate(contentFramePrefab, contentFrame.position, Quaternion.Euler(contentFrame.rotation));
        label.name = "ContentFrameAnnotation" + annotation.id;

        UIContentFrame uiContentFrame = label.GetComponent<UIContentFrame>();

        // Add Properties 
        uiContentFrame.SetPropertyValueFromString("image", contentFrame.imageUrl);
        uiContentFrame.SetPropertyValueFromString("title", contentFrame.title);
        uiContentFrame.SetPropertyValueFromString("text", contentFrame.text);


        // Once everything is ready
        uiContentFrame.ready.AddListener(() => {
            uiContentFrame.SetAnnotationID(contentFrame.id);
            uiContentFrame.SetParentGameObject(contentFrame.gameObject);
            uiContentFrame.SetScale(contentFrame.scale);
            uiContentFrame.SetVisibilityRange(contentFrame.visibilityRange);
            uiContentFrame.SetTextFontSize(contentFrame.textFontSize);
            uiContentFrame.SetTitleFontSize(contentFrame.titleFontSize);
            uiContentFrame.SetSizeFactor(contentFrame.sizeFactor);
        });

        contentFrame.SetUIElement(label.gameObject);
        return label.gameObject;
    }

    public override void UpdateAnnotationJson(int id)
    {
        ContentFrameAnnotation ContentFrameAnnotationInstance = GetAnnotationJsonById(id) as ContentFrameAnnotation;
        // The record is rebuilt from the live object, so what is on screen wins over stored
        // values. An unknown id fails here with null.
        ContentFrameAnnotationInstance = ConstructAnnotationJson(ContentFrameAnnotationInstance.GetUIElement()) as ContentFrameAnnotation;
        if (annotationsDB != null)
        {
            annotationsDB.Update(ContentFrameAnnotationInstance.id.ToString(), ContentFrameAnnotationInstance,
            (ContentFrameAnnotation annotation, string error) =>
            {
                if (error != null)
                {
                    Debug.Log("Error updating content frame annotation: " + error);
                    return;
                }
                Debug.Log("ContentFrame save system: content frame annotation json is updated" + annotation.id);

            });
       }
    }


    /// <summary>
    /// The backend gives the id, so the label is renamed, wired and listed only after Add succeeds;
    /// on error nothing is listed.
    /// </summary>
    public void CreateNewAnnotationJson(GameObject annotationLabel, bool distributed = false)
    {
        ContentFrameAnnotation newAnnotation = ConstructAnnotationJson(annotationLabel) as ContentFrameAnnotation;

        annotationsDB.Add(newAnnotation, 
            (ContentFrameAnnotation annotation, string error) =>
            {
                if (error != null)
                {
                    Debug.Log("Error creating annotation: " + error);
                    return;
                }

                annotationLabel.name = "ContentFrameAnnotation" + annotation.id;
                newAnnotation.id = annotation.id;
                annotationLabel.GetComponent<UIAnnotation>().SetAnnotationID(annotation.id);
                SetEditability(annotationLabel);
                annotationList.list.Add(newAnnotation);

                // A new frame opens in edit mode for its creator.
                annotationLabel.GetComponent<AnnotationEditor>().SetEditMode(true);
            }); 
    }

    /// <summary>
    /// Position and rotation are local, relative to the label's parent, and are saved as they are.
    /// </summary>
    protected override Annotation ConstructAnnotationJson(GameObject annotationGameObject)

    {
        UIContentFrame uiContentFrame = annotationGameObject.GetComponent<UIContentFrame>();
        ContentFrameAnnotation contentFrame = new ContentFrameAnnotation
        {
            position = annotationGameObject.transform.localPosition,
            rotation = new Vector3(
                annotationGameObject.transform.localEulerAngles.x,
                annotationGameObject.transform.localEulerAngles.y,
                annotationGameObject.transform.localEulerAngles.z
            ),
            sizeFactor = uiContentFrame.GetSizeFactor(),
            gameObject = uiContentFrame.GetParentGameObject(),
            id = uiContentFrame.GetAnnotationID(),
            scale = uiContentFrame.GetScale(),
            visibilityRange = uiContentFrame.GetVisibilityRange(),


            textFontSize = uiContentFrame.GetTextFontSize(),
            titleFontSize = uiContentFrame.GetTitleFontSize(),
            text = uiContentFrame.GetPropertyValueAsString("text"),
            imageUrl = uiContentFrame.GetPropertyValueAsString("image"),
            title = uiContentFrame.GetPropertyValueAsString("title"),
        };
        contentFrame.SetUIElement(annotationGameObject);

        return contentFrame;
    }

    /// <summary>
    /// Adds an object that already exists to the list without any backend call.
    /// </summary>
    public override void RegisterNewAnnotation(GameObject annotationGameObject)
    {
        ContentFrameAnnotation newAnnotation = ConstructAnnotationJson(annotationGameObject) as ContentFrameAnnotation;
        SetEditability(annotationGameObject);
        annotationList.list.Add(newAnnotation);

    }



    /// <summary>
    /// Removes all frame objects and allows Init to load again; does nothing if never initialized.
    /// </summary>
    public override void Clear()
    {
        if (initialized)
        {
            if (annotationList != null && annotationList.list != null)
            {
                foreach (ContentFrameAnnotation label in annotationList.list)
                {
                    if (label.GetUIElement() != null) { Destroy(label.GetUIElement()); }
                }
                annotationList.list = new List<ContentFrameAnnotation>();
                initialized = false;
                ready.RemoveAllListeners();
            }
        }
    }

    public override void DeleteAnnotationFromDataBase(int id)
    {
        annotationsDB.Delete(id.ToString(), (string annotation, string error) =>
        {
            if (error != null)
            {
                Debug.Log(error);
                return;
            }
        }); 
    }
    /// <summary>
    /// Removes the list entry only; DestroyAnnotation also destroys the object.
    /// </summary>
    public override void RemoveAnnotation(Annotation annotation)
    {
        annotationList.list.Remove(annotation as ContentFrameAnnotation);
    }
    
    public override Annotation GetAnnotationJsonById(int id)
    {
        if (annotationList != null && annotationList.list != null)
        {
            foreach (ContentFrameAnnotation annotation in annotationList.list)
            {
                if (id == annotation.id)
                {
                    return annotation;
                }
            }
        }

        return null;
    }

    public ContentFrameAnnotation GetAnnotationJson(GameObject annotationLabel)
    {
        foreach (ContentFrameAnnotation annotation in annotationList.list)
        {
            if (annotationLabel == annotation.GetUIElement())
            {
                return annotation;
            }
        }
        return null; // Return null if the label was not found
    }



    public void SetLatestFontSize(FontSize value)
    {
        latestTextFont = value.textFontSize;
        latestTitleFont = value.titleFontSize;
    }

    public float GetLatestTextFontSize()
    {
        return latestTextFont;
    }

    public float GetLatestTitleFontSize()
    {
        return latestTitleFont;
    }


    public void SetLatestSize(float value)
    {
        latestSize = value;
    }

    public float GetLatestSize()
    {
        return latestSize;
    }
}
