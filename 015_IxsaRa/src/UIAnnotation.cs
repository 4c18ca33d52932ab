using System.Collections;
using WebSocketSharp;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TelneMex;
using IxsaRa.UI;

public class UIAnnotation : NetworkBehaviourCollection, IPointerDownHandler
{
    protected NetworkProperty<int> annotationID;
    private NetworkProperty<string> parentGameObject; //stores the parent gameobject
    private NetworkProperty<bool> deleteAnnotation;
    public GameObject bodyText; 
    public UIImage bodyImage; 
    protected AnnotationsManager annotationsManager;

    public UnityEvent<GameObject> parentChanged = new UnityEvent<GameObject>();
    /// <summary>
    /// Only the first attachment keeps local values; later ones keep the world pose, so the label
    /// does not jump or pick up the parent's scale.
    /// </summary>
    protected bool firstParentAttachement = false; //first client attachement is important otherwise child object is scaled as well

    // Awake is called when the script instance is being loaded
    protected override void Awake()
    {
        annotationID = new NetworkProperty<int>(ApplyAnnotationID);
        parentGameObject = new NetworkProperty<string>(ApplyParentGameObject);
        deleteAnnotation = new NetworkProperty<bool>(DeleteAnnotation);

        AddProperty("annotationID", annotationID);
        AddProperty("parentGameObject", parentGameObject);
        AddProperty("deleteAnnotation", deleteAnnotation);
        
        if (GetComponent<AnnotationEditor>() != null)
        {
            // A delete request from the editor becomes a networked flag, so every participant runs
            // the deletion.
            GetComponent<AnnotationEditor>().deleteAnnotation.AddListener((value) =>
            {
                TakeOwnership();
                deleteAnnotation.Set(true);
            });
        }
        base.Awake();
    }

    protected override void OnDestroy()
    {
        Transform parent = gameObject.transform.parent;
        // A ScaleCompensation wrapper exists only for this label, so it is removed with it.
        if (parent != null && parent.name == "ScaleCompensation")
            Destroy(parent.gameObject);
        base.OnDestroy();
    }

    protected virtual void ApplyAnnotationID(int value)
    {
        GetComponent<AnnotationEditor>().SetID(value);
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

    protected virtual void ApplyParentGameObject(string obj)
    {
        
        // Captured before reparenting, so the old wrapper can be removed afterwards.
        Transform parent = gameObject.transform.parent; //get the old parent transform, and if necessary destroy its compensation child

        // An empty string means the label sits at the origin, wrapped in a wrapper that has no
        // parent.
        if (!obj.IsNullOrEmpty()) // if the object is not attached to the origin
        {
            // get the parent object
            Fixture.Reference<Transform>(obj, go =>
            {
                Debug.Log("parent is ready for annotation to get attached");
                // The wrapper takes the target's position but is a separate object, so the label
                // sits under it and not directly under the target.
                GameObject scaleCompensation = new GameObject(); //create the new compensation child of the new parent
                scaleCompensation.name = "ScaleCompensation";
                scaleCompensation.transform.position = go.transform.position;
                scaleCompensation.transform.SetParent(go.transform, true);

                if (!firstParentAttachement) //first time setting the parent
                {
                    transform.SetParent(scaleCompensation.transform, false); //set the parent
                    firstParentAttachement = true;
                }
                else
                    transform.SetParent(scaleCompensation.transform, true); //set the parent
                
                parentChanged.Invoke(go.gameObject);
            });
        }
        else //no parent object
        {
            GameObject scaleCompensation = new GameObject(); //create the new compensation child of the new parent
            scaleCompensation.name = "ScaleCompensation";
            transform.SetParent(scaleCompensation.transform, true); //set the parent                                                                    
            parentChanged.Invoke(null);
        }
        //destroy the previous ScaleCompensation child of the previous object, if exists
        if (parent != null && parent.name == "ScaleCompensation")
            Destroy(parent.gameObject);
    }

    public void SetParentGameObject(string obj)
    { 
        TakeOwnership();
        parentGameObject.SetIfChanged(obj);
    }

    public string GetParentGameObject()
    {
        return parentGameObject.Get();
    }

    private void DeleteAnnotation(bool flag)
    {
        if (flag)
        {
            StartCoroutine("DestroyAnnotation");
        }
    }

    private IEnumerator DestroyAnnotation()
    {
        // The short delay lets the delete flag reach other participants before this object is
        // destroyed.
        yield return new WaitForSeconds(0.1f);
        annotationsManager.DestroyAnnotation(GetAnnotationID());
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        TakeOwnership();
    }
}
