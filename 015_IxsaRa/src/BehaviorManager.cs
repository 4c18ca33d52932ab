/*
 * Collects GameObjects produced by a behavior object importer and turns their descendants whose
 * names contain a marker string into draggable handles. Start hooks AddBehavioObj to the
 * importer's load event, so each loaded object is recorded once and scanned. For each marked
 * transform, AddDragHandle adds a small sphere mesh if there is no renderer, registers it for
 * camera raycasts and attaches drag components through ObjectDraggingManager. The recorded list is
 * handed out to callers by GetBehaviorObjects and emptied by ClearbehaviourObjects.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;

public class BehaviorManager : MonoBehaviour
{
    public static BehaviorManager instance;

    public IxsaRa.Behavior.BehaviorObjectImporter importer;

    [SerializeField] Material dragHandleMaterial = null;
    private List<GameObject> behaviourObjects = new List<GameObject>();
    [SerializeField] string dragHandleIdentifier = "_draggable";

    void Awake()
    {
        // The first instance to wake keeps the static reference; later instances leave it
        // unchanged.
        if(instance == null)
        {
            instance = this;
        }
        if(importer == null)
        {
            // Falls back to an importer on the same GameObject when none is assigned in the
            // inspector.
            importer = GetComponent<IxsaRa.Behavior.BehaviorObjectImporter>();
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        // Without an importer nothing is subscribed, so loaded objects never reach AddBehavioObj.
        if(importer != null)
        {
            importer.SetDefaultRootObject(this.gameObject);
            importer.behaviorObjectLoaded.AddListener(AddBehavioObj);
        }
    }

    public void AddBehavioObj(GameObject newObj)
    {
        // Duplicate objects are ignored, so a repeated load event adds no second set of drag
        // handles.
        if(!behaviourObjects.Contains(newObj))
        {
            behaviourObjects.Add(newObj);
            // Includes newObj itself and its active descendants; any whose name contains
            // dragHandleIdentifier, such as "Lever_draggable", gets a handle.
            var transforms = newObj.GetComponentsInChildren<Transform>();
            foreach (var transform in transforms)
            {
                if (transform.name.Contains(dragHandleIdentifier))
                {
                    AddDragHandle(transform.gameObject);
                }
            }
        }
    }

    public void AddDragHandle(GameObject obj)
    {
        // If either singleton is missing the object gets no handle at all, although AddBehavioObj
        // has already recorded its root.
        if (ObjectDraggingManager.instance == null)
            return;
        if (CameraRaycastObjectRegistration.instance == null)
            return;

        //add missing components to object
        if (obj.GetComponent<MeshRenderer>() == null)
        {
            var meshRenderer = obj.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var meshFilter = obj.AddComponent<MeshFilter>();
            // The primitive only supplies Unity's sphere mesh of diameter 1 and is destroyed
            // below; scaling by 0.1 leaves a sphere about 0.1 units across.
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            meshFilter.mesh = primitive.GetComponent<MeshFilter>().mesh;
            //scale down the vertices of the mesh
            var vertices = meshFilter.mesh.vertices;
            float scale = 0.1f;
            for(int i=0; i< vertices.Length; i++)
            {
                vertices[i] = vertices[i] * scale;
            }
            // The scaled array has to be assigned back for the mesh to change.
            meshFilter.mesh.vertices = vertices;

            if (dragHandleMaterial != null)
                meshRenderer.material = dragHandleMaterial;
            Destroy(primitive);
        }

        //raycast support
        CameraRaycastObjectRegistration.instance.RegisterObject(obj);

        //drag handle
        var dragHandle = ObjectDraggingManager.instance.AddDragHandle(obj, "", null, null, false, 0.1f, 10f, null, null, null, TelneMex.NetworkRegistrationMode.Manual, TelneMex.PersistenceLevel.None, obj.name + "_NTLO");
        var rayInteractable = ObjectDraggingManager.instance.AddIxsaRaRayInteractable(obj);
        // Forwards the interactable's drag start and stop to the handle, which is why the handle
        // is created first.
        rayInteractable.draggingStartStopEvent.AddListener(dragHandle.OnDraggingStartStopEvent);

        ObjectDraggingManager.instance.AddDragTrigger(obj, rayInteractable);
    }

    public void ClearbehaviourObjects()
    {
        foreach (var obj in behaviourObjects)
        {
            // Destroy takes effect at the end of the frame, while the list is cleared immediately.
            Destroy(obj);
        }
        behaviourObjects.Clear();
    }

    public void ImportFromUrl(string url)
    {
        if(importer == null)
            return;

        importer.ImportFromUrl(url);
    }

    public List<GameObject> GetBehaviorObjects()
    {
        // Returns the live list, so changes made by a caller affect the manager.
        return behaviourObjects;
    }

}
