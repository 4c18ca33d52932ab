using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;
using IxsaRa.Database;

/// <summary>
/// Singleton pattern. Class extends AnnotationsManager and manages UIInstruction annotations and their resources.
/// </summary>
public class InstructionsManager : AnnotationsManager
{
    /// <summary>
    /// Prefab of the UIInstrction
    /// </summary>
    public GameObject instructionLabelPrefab;
    /// <summary>
    /// Built by LoadAnnotations; methods that send requests through it assume LoadAnnotations has
    /// already run.
    /// </summary>
    protected RESTDatabase<InstructionAnnotation> annotationsDB; //object that sends web requests to database
    private InstructionsList annotationList = new InstructionsList(); //Json representation of all the annotations of the scene

    public UnityEvent instructionsLoaded = new UnityEvent();

    public static InstructionsManager instance { get; private set; }

    // Awake is called when the script instance is being loaded
    protected override void Awake()
    {
        // If there is an instance, and it's not me, delete myself.
        if (instance != null && instance != this)
        {
            // Only this component is destroyed, not its GameObject, and base.Awake is skipped so
            // the duplicate never initialises.
            Destroy(this);
            return;
        }
        instance = this;

        base.Awake();
    }

    // ########################################### DATABASE ###########################################

    /// <summary>
    /// Load UIInstruction annotations from database.
    /// </summary>
    /// <param name="sceneId">chapter id</param>
    /// <param name="editPermission">true if user has edit permission. Otherwise, false.</param>
    protected override void LoadAnnotations(string sceneId, bool editPermission)
    {
        this.editable = editPermission;
        this.sceneId = sceneId;
        annotationsDB = new RESTDatabase<InstructionAnnotation>(this.db, "/api/scenes/" + sceneId + "/instruction/");
        // Only the scene owner fetches the list and creates the labels; other participants are
        // expected to receive them through the shared scene state.
        if (SceneManager.instance.IsOwnedByMe())
        {
            annotationsDB.List((RESTObjectList<InstructionAnnotation> result, string error) =>
            {
                if (error != null)
                {
                    Debug.Log("error: " + error);
                    return;
                }
                annotationList.list = result.list;
                CreateAnnotations();
            });
        }
            
        else
        {
            // For non-owners this walks whatever the local list already holds, which is empty
            // until something is registered, so editability is wired only for known annotations.
            foreach(Annotation annotation in annotationList.list)
            { 
                SetEditability(annotation.GetUIElement());
            }
        }
        // Raised after the owner's request is sent but before its reply arrives, so labels created
        // later get their editability from SetEditability instead.
        ChangeEditability?.Invoke(editable);
    }

    /// <summary>
    /// Create all annotations of type UIInstruction available in the current scene.
    /// </summary>
    private void CreateAnnotations()
    {
        List<InstructionAnnotation> annotations = annotationList.list;

        for (int i = 0; i < annotations.Count; i++)
            CreateAnnotation(annotations[i]);        
    }

    public override void RegisterNewAnnotation(GameObject annotationGameObject)
    {
        // Reuses the stored entry when the label's id is already in the list; otherwise a fresh
        // entry is built, and adding it again can leave two entries for one label.
        InstructionAnnotation instructionJson = ConstructAnnotationJson(annotationGameObject) as InstructionAnnotation;
        SetEditability(annotationGameObject);
        annotationList.list.Add(instructionJson);
    }

    // ########################################### LABEL ###########################################

    // Create an annotation object and return it.
    protected override GameObject CreateLabel(Annotation annotation)
    {
        InstructionAnnotation instructionAnnotationJson = annotation as InstructionAnnotation;
        Debug.Log("instruction annotation footer visibility is "+instructionAnnotationJson.footerVisibility);
        // Position and rotation are passed here and set again as local values below, after
        // SetParentGameObject may have reparented the label.
        GameObject instructionLabel = Object.Instantiate(instructionLabelPrefab, instructionAnnotationJson.position, Quaternion.Euler(instructionAnnotationJson.rotation));
        instructionLabel.name = "UIInstructionsAnnotation" + annotation.id; //for scene graph only

        UIInstruction instructionLabelComponent = instructionLabel.GetComponent<UIInstruction>();
        instructionLabelComponent.SetAnnotationID(instructionAnnotationJson.id);
        instructionLabelComponent.SetSize(instructionAnnotationJson.size);
        instructionLabelComponent.SetFooterVisibility(instructionAnnotationJson.footerVisibility);
        // Reparenting goes through a network property, so the local transform is reapplied
        // afterwards to keep the stored offset relative to the new parent.
        instructionLabelComponent.SetParentGameObject(instructionAnnotationJson.gameObject);
        instructionLabel.transform.localEulerAngles = instructionAnnotationJson.rotation;
        instructionLabel.transform.localPosition = instructionAnnotationJson.position;

        // Pages are built after id, size and parent are set, so they belong to a fully configured
        // label.
        instructionLabel.GetComponent<UIInstruction>().InstansiatePages(instructionAnnotationJson.pages);
        instructionAnnotationJson.SetUIElement(instructionLabel.gameObject);

        return instructionLabel.gameObject;
    }

    public override void UpdateAnnotationJson(int id)
    {
        InstructionAnnotation instructionAnnotationJson = GetAnnotationJsonById(id) as InstructionAnnotation;
        if (instructionAnnotationJson == null)
            return;

        // Rebuilding from the live label overwrites the stored entry in place, because
        // ConstructAnnotationJson returns the existing entry for a known id.
        instructionAnnotationJson = ConstructAnnotationJson(instructionAnnotationJson.GetUIElement()) as InstructionAnnotation;
        UIInstruction instructionComponent = instructionAnnotationJson.GetUIElement().GetComponent<UIInstruction>();
        this.annotationsDB.Update(instructionAnnotationJson.id.ToString(), instructionAnnotationJson, (InstructionAnnotation instruction, string error) => {
            if (error != null) { Debug.Log("Error updating instruction: " + error); return; }
            Debug.Log("instruction save system: instruction json is updated" + instruction.id);
            // The pages from the server reply are pushed back to the label, so page ids the server
            // assigned reach the component.
            instructionComponent.SetPages(instruction.pages);
        });
    }

    protected override Annotation ConstructAnnotationJson(GameObject annotationGameObject)
    {
        UIInstruction annotationComponent = annotationGameObject.GetComponent<UIInstruction>();
        InstructionAnnotation instructionJson = GetAnnotationJsonById(annotationComponent.GetAnnotationID()) as InstructionAnnotation;
        if (instructionJson == null)
        {
            instructionJson = new InstructionAnnotation();
        }
        instructionJson.position = annotationGameObject.transform.localPosition; // portal position instead of portal origin position
        // Euler angles are copied component by component into a new vector, so the stored rotation
        // does not share state with the transform.
        instructionJson.rotation = new Vector3(annotationGameObject.transform.localEulerAngles.x, annotationGameObject.transform.localEulerAngles.y, annotationGameObject.transform.localEulerAngles.z);
        instructionJson.gameObject = annotationComponent.GetParentGameObject();
        instructionJson.size = annotationComponent.GetSize();
        instructionJson.footerVisibility = annotationComponent.GetFooterVisibility();
        instructionJson.pages = annotationComponent.GetPages();
        instructionJson.SetUIElement(annotationGameObject);
        return instructionJson;
    }

    /// <summary>
    /// Serialize and sends a page update as json file to database.
    /// </summary>
    /// <param name="page">page data</param>
    /// <param name="instructionId">correspondent instruction's id</param>
    public void UpdatePageJson(InstructionPage page, int instructionId)
    {
        // Each page call builds its own client for the nested page route, so pages do not depend
        // on annotationsDB being set.
        RESTDatabase<InstructionPage> annotationsDB = new RESTDatabase<InstructionPage>(this.db, "/api/scenes/" + sceneId + "/instruction/" + instructionId + "/page/");
        Debug.Log("/api/scenes/" + sceneId + "/instruction/" + instructionId + "/page/" + page.id);
        annotationsDB.Update(page.id.ToString(), page, (InstructionPage instructionPage, string error) => {
            if (error != null) { Debug.Log("Error updating instruction: " + error); return; }
            Debug.Log("pages save system: page json is updated: " + instructionPage.id);
        });
    }

    /// <summary>
    /// Serialize and sends a page insertion as json file to database.
    /// </summary>
    /// <param name="page">page data</param>
    /// <param name="instructionId">correspondent instruction's id</param>
    public void InsertPageJson(InstructionPage page, int instructionId)
    {
        RESTDatabase<InstructionPage> annotationsDB = new RESTDatabase<InstructionPage>(this.db, "/api/scenes/" + sceneId + "/instruction/" + instructionId + "/page/");
        annotationsDB.Add(page, (InstructionPage instructionPage, string error) => {
            if (error != null) { Debug.Log("Error adding new instruction page: " + error); return; }
            Debug.Log("new instruction page is added: " + instructionPage.id);
        });
    }

    /// <summary>
    /// Sends a request to database to delete the page.
    /// </summary>
    /// <param name="page">page data</param>
    /// <param name="instructionId">correspondent instruction's id</param>
    public void DeletePageJson(InstructionPage page, int instructionId)
    {
        RESTDatabase<InstructionPage> annotationsDB = new RESTDatabase<InstructionPage>(this.db, "/api/scenes/" + sceneId + "/instruction/" + instructionId + "/page/");
        annotationsDB.Delete(page.id.ToString(), (string instructionPage, string error) => {
            if (error != null) { Debug.Log("Error updating instruction: " + error); return; }
            Debug.Log("pages save system: page json is updated.");
        });
    }

    /// <summary>
    /// Only the server record is removed here; the local list and the scene object are handled by
    /// RemoveAnnotation and DestroyAnnotation.
    /// </summary>
    public override void DeleteAnnotationFromDataBase(int id)
    {
        annotationsDB.Delete(id.ToString(), (string annotation, string error) => {
            if (error != null) { Debug.Log(error); return; }
        });
    }

    public override void Clear()
    {
        // Does nothing unless initialised and the list exists, so calling it twice is harmless.
        if (initialized)
        {
            if(annotationList != null)
            {
                if(annotationList.list != null)
                {
                    foreach (InstructionAnnotation instructionAnnotationJson in annotationList.list)
                    {
                        if (instructionAnnotationJson.GetUIElement() != null)
                        {
                            Destroy(instructionAnnotationJson.GetUIElement());
                        }
                    }
                    // A new list replaces the old one instead of clearing it, so any code still
                    // holding the old list keeps its entries.
                    annotationList.list = new List<InstructionAnnotation>();
                    initialized = false;
                }
            }
        }
    }

    public override void RemoveAnnotation(Annotation annotation)
    {
        annotationList.list.Remove(annotation as InstructionAnnotation);
    }

    public override void SetEditability(GameObject annotationGameObject)
    {
        AnnotationEditor annotationEditor = annotationGameObject.GetComponent<AnnotationEditor>();
        // Listeners are added each time this is called; calling it twice for one label subscribes
        // its editor twice.
        ChangeEditability.AddListener(annotationEditor.UpdateEditability);
        annotationEditor.UpdateEditability(editable);
        ChangeEditMode.AddListener(annotationEditor.SetEditMode);
        annotationEditor.SetEditMode(editMode);
        // The editor's delete event removes the record on the server by id.
        annotationEditor.deleteAnnotation.AddListener(DeleteAnnotationFromDataBase);
        
    }

    public override Annotation GetAnnotationJsonById(int id)
    {
        if (annotationList == null)
            return null;

        if (annotationList.list == null)
            return null;

        foreach (InstructionAnnotation instructionAnnotationJson in annotationList.list)
        {
            if (id == instructionAnnotationJson.id)
                return instructionAnnotationJson;
        }
        return null;
    }
}
