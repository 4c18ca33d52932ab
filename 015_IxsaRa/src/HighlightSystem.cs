/*
 * Highlights named groups of scene objects and labels them, keeping the chosen group in sync over
 * the network. Every selection path (label buttons, next and previous buttons, ray clicks through
 * UpdateSelectedObject) takes ownership and writes a group index to the networked highlightedindex
 * property. Applyhighlightedindex, given to that property as its callback, unhighlights the
 * previous group and highlights the new one, and any negative index means none. Objects linked to
 * nexus objects are tinted through MaterialOverrideSwitcher; other objects have their MeshRenderer
 * materials swapped, with the originals kept in objectStructs for restoring. Update looks up the
 * AnimationLinker while it is missing and, once found, adds HighlightHandle components to the
 * linked objects.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Core;
using Galdatec.RalbeTorNexus;
using TelneMex;
using IxsaRa.Utility;

public class HighlightSystem : NetworkObject
{
    /// <summary>
    /// Pairs an object with the material it had before being highlighted, so UnhighlightRecursively
    /// can put that material back.
    /// </summary>
    [System.Serializable]
    public struct ObjectStruct
    {
        public GameObject gameObject;
        public Material material;

        public ObjectStruct(GameObject gameObject, Material material)
        {
            this.gameObject = gameObject;
            this.material = material;
        }
    }

    /// <summary>
    /// One selectable group: its objects, its label text, and two label offsets relative to
    /// velbevoRoot, one for the highlighted state and one for rest.
    /// </summary>
    [System.Serializable]
    public struct ObjectGroupStruct
    {
        public string name;
        public Vector3 labelPos;
        public Vector3 labelUnhighlightedPos;
        public List<GameObject> objects;

        public List<GameObject> occluders;

        public GameObject label;
    }

    /// <summary>
    /// When true, each group has its own persistent label with a button and a line to its objects;
    /// when false, the single shared label and text show the current group's name.
    /// </summary>
    public bool SelectionLabelForAllHighlightOptions;

    [SerializeField]
    public Button nextHighLight;

    [SerializeField]
    public Button prevHighLight;

    public TMP_Text highlightedObjectText;

    public GameObject velbevoRoot;

    public GameObject labelPrefab;

    public List<ObjectGroupStruct> objectGroups;

    public VarioDriveMenuControl varioDriveMenuControl;

    public List<GameObject> notTriggers;

    public Color buttonActiveColor;
    public Color buttonColor;

    public Material occluderMaterial;
    public Material highlightMaterial;
    public Material RayMaterial;

    public GameObject label;
    /// <summary>
    /// Locally applied group index, null when nothing is highlighted; new requests are compared
    /// against it so that repeating a selection turns it off.
    /// </summary>
    private int? highlight;

    private Dictionary<GameObject, Color> originalColors;
    /// <summary>
    /// Networked group index; -100, like any negative value, means no group.
    /// </summary>
    private NetworkProperty<int> highlightedindex;
    /// <summary>
    /// Original materials of the objects currently swapped to highlightMaterial.
    /// </summary>
    private List<ObjectStruct> objectStructs = new List<ObjectStruct>();

    private IxsaRa.Core.AnimationLinker animationManager;

    protected override void Awake()
    {
        // Applyhighlightedindex is handed to the property as its callback; it is what turns a
        // stored index into visible highlighting.
        highlightedindex = new NetworkProperty<int>(Applyhighlightedindex);
        AddProperty("highlightedindex", highlightedindex);

        base.Awake();
    }

    protected override void Start()
    {
        if (SelectionLabelForAllHighlightOptions)
        {
            for (int i = 0; i < objectGroups.Count; i++)
            {
                CreateLabelConnectionLine(objectGroups[i]);

                // Copying i into j gives each listener its own index; capturing the shared
                // for-loop variable would make every button use the final value of i.
                var button = objectGroups[i].label.transform.Find("Button").GetComponent<Button>();
                var j = i;
                button.onClick.AddListener(() => Highlight(j));
            }
        }

        if (nextHighLight)
            nextHighLight.onClick.AddListener(NextHighLight);
        if (prevHighLight)
            prevHighLight.onClick.AddListener(PrevHighLight);

        originalColors = new Dictionary<GameObject, Color>();

        base.Start();
    }

    void Update()
    {
        // The linker may not exist yet when this object starts, so the lookup is retried each
        // frame; once it succeeds, the handles are added a single time.
        if (animationManager == null)
        {
            animationManager = NexusLoaderManager.instance.GetComponent<IxsaRa.Core.AnimationLinker>();
            if (animationManager)
            {
                RegisterNexusHighlightObjects();
            }
        }
    }

    public void Highlight(int index)
    {
        TakeOwnership();

        // Selecting the group already shown writes -100 and turns it off; e.g. with highlight 2,
        // index 2 gives -100 and index 3 gives 3.
        if (index == highlight)
            highlightedindex.Set(-100);
        else
            highlightedindex.Set(index);
    }


    public void Highlight(GameObject go)
    {
        // Maps a hit object back to its source object, so it can be matched against notTriggers
        // and the groups' object lists.
        GameObject nexusObject = animationManager.GetOriginalGameObject(go);

        if(notTriggers.Contains(nexusObject))
        {
            return;
        }

        // Objects that belong to no group give null and are ignored.
        var index = GetObjectGroupStructIndex(nexusObject);
        if (index != null)
        {
            TakeOwnership();

            if (index == highlight)
                highlightedindex.Set(-100);
            else
                highlightedindex.Set((int)index);
        }
    }

    private void NextHighLight()
    {
        // Wraps around: from the last group, or from -100 (giving -99), the next index is 0.
        int? i = highlightedindex.Get() + 1; ;
        if (i >= objectGroups.Count || i < 0)
            i = 0;

        TakeOwnership();

        highlightedindex.Set((int)i);
    }

    private void PrevHighLight()
    {
        // From 0 or from -100 the result is negative and wraps to the last group, e.g. 3 groups
        // give 2; with no groups this yields -1, which is applied as no highlight.
        int? i = highlightedindex.Get() - 1; ;
        if (i < 0)
            i = objectGroups.Count - 1;

        TakeOwnership();

        highlightedindex.Set((int)i);
    }

    /// <summary>
    /// Linear search by reference that returns the first group listing go; later groups holding the
    /// same object are never reached.
    /// </summary>
    private int? GetObjectGroupStructIndex(GameObject go)
    {
        for (int i = 0; i < objectGroups.Count; i++)
        {
            foreach (var subObject in objectGroups[i].objects)
            {
                if (subObject == go)
                {
                    return i;
                }
            }
        }

        return null;
    }

    private bool isChildRecursive(GameObject Parent, GameObject go)
    {
        if (Parent == go)
            return true;

        var allChildren = Utility.GetChildrenAsList(Parent);
        foreach (var child in allChildren)
        {
            if (isChildRecursive(child, go))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Moves the label linearly from start to end over time seconds, clamping t so the last frame
    /// lands exactly on EndPosition; e.g. with time 2, at 0.5 s the label is a quarter of the way.
    /// </summary>
    System.Collections.IEnumerator MoveFunction(GameObject label, Vector3 startPosition, Vector3 EndPosition, float time)
    {
        float t = 0;
        while (t < time)
        {
            t += Time.deltaTime;
            if (t > time) { t = time; }
            label.transform.position = Vector3.Lerp(startPosition, EndPosition, t / time);
            yield return null;
        }
        yield return null;
    }

    /// <summary>
    /// The previous group is unhighlighted first; that clears the override switcher, which
    /// HighlightGroup then fills for the new group.
    /// </summary>
    public void ToggleHighlightGroup(int? newGroup, int? prevHighlightedGroup)
    {
        //Unhighlight previous
        if (prevHighlightedGroup != null)
            UnhighlightGroup(objectGroups[(int)prevHighlightedGroup]);

        if (newGroup != null)
        {
            // Only the instance that owns this object, the one that took ownership to make the
            // selection, closes the flow visualization.
            if (IsOwnedByMe())
            {
                varioDriveMenuControl.CloseFlowVisualization();
            }

            HighlightGroup(objectGroups[(int)newGroup]);
        }
        else
        {
            // With no new group the shared label is hidden; per-group labels were already moved
            // back by UnhighlightGroup.
            label.SetActive(false);
            highlightedObjectText.text = " ";
        }
    }

    public void DisableLabel()
    {
        label.SetActive(false);
        highlightedObjectText.text = " ";
    }

    /// <summary>
    /// Places a group's label at its rest offset and draws a line to it from the average center of
    /// its objects' meshes. The offset is transformed by velbevoRoot's position, rotation and
    /// scale, and the translation column (m03, m13, m23) of the product is that world point. Groups
    /// with no mesh or no label get no line.
    /// </summary>
    private void CreateLabelConnectionLine(ObjectGroupStruct ogs)
    {
        //START
        var tempMatrix = Matrix4x4.TRS(velbevoRoot.transform.position, velbevoRoot.transform.rotation, velbevoRoot.transform.lossyScale) *
            Matrix4x4.Translate(ogs.labelUnhighlightedPos);
        var endPosition = new Vector3(tempMatrix.m03, tempMatrix.m13, tempMatrix.m23);

        // END
        var centerPoint = Vector3.zero;
        int ctr = 0;
        foreach (var go in ogs.objects)
        {
            var newCenter = GetGeometryCenterOfSubgraph(go);
            if (newCenter != null)
            {
                centerPoint += (Vector3)newCenter;
                ctr += 1;
            }
        }

        if (ctr > 0 && ogs.label)
        {
            LineRenderer velbevoLabel = ogs.label.GetComponent<LineRenderer>();
            // Average of per-object centers, so each listed object weighs the same however many
            // meshes it has; e.g. centers (0,0,0) and (2,0,0) give (1,0,0).
            Vector3 startPosition = centerPoint / ctr;
            Vector3[] positions = { startPosition, endPosition };

            velbevoLabel.startWidth = 0.01f;
            velbevoLabel.endWidth = 0.01f;

            velbevoLabel.positionCount = 2;
            velbevoLabel.SetPositions(positions);
            velbevoLabel.enabled = true;

            ogs.label.transform.position = endPosition;
            Utility.FindRecursive(ogs.label, "Text (TMP)").GetComponent<TMP_Text>().text = ogs.name;
            ogs.label.SetActive(true);
        }
    }

    private void UpdateLabelConnectionLines(ObjectGroupStruct ogs)
    {
        //START
        var tempMatrix = Matrix4x4.TRS(velbevoRoot.transform.position, velbevoRoot.transform.rotation, velbevoRoot.transform.lossyScale) *
            Matrix4x4.Translate(ogs.labelPos);
        var endPosition = new Vector3(tempMatrix.m03, tempMatrix.m13, tempMatrix.m23);

        // END
        var centerPoint = Vector3.zero;
        int ctr = 0;
        foreach (var go in ogs.objects)
        {
            var newCenter = GetGeometryCenterOfSubgraph(go);
            if (newCenter != null)
            {
                centerPoint += (Vector3)newCenter;
                ctr += 1;
            }
        }

        LineRenderer velbevoLabel = label.GetComponent<LineRenderer>();

        Vector3[] positions = new Vector3[2];
        if(ctr > 0)
        {
            Vector3 startPosition = centerPoint / ctr;
            positions[0] = startPosition;
        }
        else
        {
            positions[0] = ogs.objects[0].transform.position;
        }
        
        positions[1] = endPosition;

        velbevoLabel.startWidth = 0.01f;
        velbevoLabel.endWidth = 0.01f;

        velbevoLabel.positionCount = 2;
        velbevoLabel.SetPositions(positions);
        velbevoLabel.enabled = true;

        label.transform.position = endPosition;
        Utility.FindRecursive(label, "Text (TMP)").GetComponent<TMP_Text>().text = ogs.name;
        label.SetActive(true);
    }

    /// <summary>
    /// Turns an offset relative to velbevoRoot into the world position the label moves to.
    /// </summary>
    private Vector3 UpdateLabelConnectionLines(ObjectGroupStruct ogs, Vector3 position)
    {
        //START
        var tempMatrix = Matrix4x4.TRS(velbevoRoot.transform.position, velbevoRoot.transform.rotation, velbevoRoot.transform.lossyScale) *
            Matrix4x4.Translate(position);
        var endPosition = new Vector3(tempMatrix.m03, tempMatrix.m13, tempMatrix.m23);

        // END
        var centerPoint = Vector3.zero;
        int ctr = 0;
        foreach (var go in ogs.objects)
        {
            var newCenter = GetGeometryCenterOfSubgraph(go);
            if (newCenter != null)
            {
                centerPoint += (Vector3)newCenter;
                ctr += 1;
            }
        }

        return endPosition;
    }

    /// <summary>
    /// Averages the bounds centers of every MeshRenderer in go and its descendants; returns null
    /// when there are none, so callers skip the object instead of counting the origin.
    /// </summary>
    private Vector3? GetGeometryCenterOfSubgraph(GameObject go)
    {
        Vector3 centerSum = Vector3.zero;
        int geoCount = 0;
        GetGeometryCenterRecursively(go, ref centerSum, ref geoCount);

        if (geoCount == 0)
        {
            return null;
        }
        return centerSum / geoCount;
    }

    private void GetGeometryCenterRecursively(GameObject go, ref Vector3 centerSum, ref int geoCount)
    {
        var newCenter = GetGeometryCenter(go);
        if (newCenter != null)
        {
            centerSum += (Vector3)newCenter;
            geoCount++;
        }

        foreach (Transform child in go.transform)
        {
            GetGeometryCenterRecursively(child.gameObject, ref centerSum, ref geoCount);
        }
    }

    /// <summary>
    /// Uses the renderer's world-space bounding box, so this is the center of the box, not the mean
    /// of the mesh's vertices.
    /// </summary>
    private Vector3? GetGeometryCenter(GameObject go)
    {
        if (go.GetComponent<MeshRenderer>() != null)
        {
            return go.GetComponent<MeshRenderer>().bounds.center;
        }
        return null;
    }


    private void HighlightGroup(ObjectGroupStruct ogs)
    {
        //Text on button pressed
        if (SelectionLabelForAllHighlightOptions)
        {
            // In label mode the line takes highlightMaterial and the label slides to labelPos over
            // two seconds, while the line's end point jumps to the target at once.
            ogs.label.GetComponent<LineRenderer>().material = highlightMaterial;
            var newEndPosition = UpdateLabelConnectionLines(ogs, ogs.labelPos);
            StartCoroutine(MoveFunction(ogs.label, ogs.label.transform.position, newEndPosition, 2));
            ogs.label.GetComponent<LineRenderer>().SetPosition(1, newEndPosition);
            ogs.label.transform.Find("Button").GetComponent<Image>().color = buttonActiveColor;
        }
        //Text on hit
        else
        {
            label.SetActive(true);
            highlightedObjectText.text = ogs.name;
        }

        // A linked object carrying a RalbeTorNexusObject is collected for the yellow group
        // override, and HighlightRecursively stops at it; other objects get highlightMaterial
        // swapped in directly.
        List<RalbeTorNexusObject> ov = new List<RalbeTorNexusObject>();
        foreach (var item in ogs.objects)
        {
            GameObject linkedNexus = animationManager.GetLinkedNexusObject(item);
            if (linkedNexus != null)
            {
                RalbeTorNexusObject comp = linkedNexus.GetComponent<RalbeTorNexusObject>();
                if (comp != null)
                    ov.Add(comp);
                HighlightRecursively(linkedNexus);
            }
            else
            {
                HighlightRecursively(item);
            }
        }

        MaterialOverrideSwitcher.instance.ToggleOverride(MaterialOverrideSwitcher.OverrideMode.Group, MaterialOverrideSwitcher.OverrideType.Color, false, Color.yellow, ov.ToArray());
        MaterialOverrideSwitcher.instance.RegisterCallback(DisableLabel);
    }

    /// <summary>
    /// Recursion stops at any RalbeTorNexusObject, so loaded subtrees are left to the override
    /// switcher.
    /// </summary>
    private void HighlightRecursively(GameObject go)
    {
        if(go.GetComponent<RalbeTorNexusObject>() == null)
        {
            if (go.GetComponent<MeshRenderer>())
            {
                // Stores the material before the swap so that UnhighlightRecursively can find this
                // entry; reading .material gives the renderer its own material instance.
                objectStructs.Add(new ObjectStruct(go, go.GetComponent<MeshRenderer>().material));
                go.GetComponent<MeshRenderer>().material = highlightMaterial;
            }

            foreach (Transform child in go.transform)
            {
                HighlightRecursively(child.gameObject);
            }
        }
    }

    private void OccluderTransparencyRecursively(GameObject nexusObject)
    {
        foreach (Renderer rend in nexusObject.GetComponentsInChildren<MeshRenderer>(true))
        {
            SetOccludersToTransparent(rend.GetComponent<Renderer>().sharedMaterial, new Color(0.6f, 0.6f, 0.6f, 0.4f));
        }
    }

    private void UnhighlightGroup(ObjectGroupStruct ogs)
    {
        // All overrides are cleared first; then the label returns to labelUnhighlightedPos and
        // only objects without a linked nexus object have their stored materials restored.
        MaterialOverrideSwitcher.instance.Clear();

        if (SelectionLabelForAllHighlightOptions)
        {
            ogs.label.GetComponent<LineRenderer>().material = RayMaterial;
            var restEndPosition = UpdateLabelConnectionLines(ogs, ogs.labelUnhighlightedPos);
            StartCoroutine(MoveFunction(ogs.label, ogs.label.transform.position, restEndPosition, 2));
            ogs.label.GetComponent<LineRenderer>().SetPosition(1, restEndPosition);
            ogs.label.transform.Find("Button").GetComponent<Image>().color = buttonColor;
        }

        foreach (var item in ogs.objects)
        {
            if(animationManager.GetLinkedNexusObject(item))
            {
                continue;
            }

            UnhighlightRecursively(item);
        }
    }

    private void UnhighlightRecursively(GameObject go)
    {
        if (go.GetComponent<RalbeTorNexusObject>() == null)
        {
            if (go.GetComponent<MeshRenderer>())
            {
                // Casting the nullable throws when no entry is stored, so every renderer reached
                // here must have been recorded by HighlightRecursively.
                var o = (ObjectStruct)GetObjectStruct(go);
                go.GetComponent<MeshRenderer>().material = o.material;
                // Removal compares the struct's fields (object and material) and drops the first
                // matching entry.
                objectStructs.Remove(o);
            }

            foreach (Transform child in go.transform)
            {
                UnhighlightRecursively(child.gameObject);
            }
        }

    }

    private void OccluderOriginalMaterialRecursively(GameObject nexusObject)
    {
        foreach (Renderer rend in nexusObject.GetComponentsInChildren<MeshRenderer>(true))
        {
            SetOccludersToOpaque(rend.GetComponent<Renderer>().sharedMaterial, originalColors[nexusObject]);
        }
    }

    private ObjectStruct? GetObjectStruct(GameObject go)
    {
        foreach (var objectStruct in objectStructs)
        {
            if (objectStruct.gameObject == go)
            {
                return objectStruct;
            }
        }

        return null;
    }

    /// <summary>
    /// ToggleHighlightGroup reads the old highlight before it is overwritten, so the two steps must
    /// stay in this order.
    /// </summary>
    private void Applyhighlightedindex(int index)
    {
        if (index >= 0)
        {
            ToggleHighlightGroup((int)index, highlight);
            highlight = index;
        }
        else
        {
            ToggleHighlightGroup(null, highlight);
            highlight = null;
        }
    }

    /// <summary>
    /// Registers each group's linked nexus objects with the camera raycast registry; it does
    /// nothing until both the linker and the registry exist.
    /// </summary>
    public void RegisterNexusObjects()
    {
        if (!animationManager)
        {
            animationManager = NexusLoaderManager.instance.GetComponent<IxsaRa.Core.AnimationLinker>();
        }

        if (animationManager && CameraRaycastObjectRegistration.instance != null)
        {
            foreach (var objectGroup in objectGroups)
            {
                foreach (var go in objectGroup.objects)
                {
                    GameObject nexusObject = animationManager.GetLinkedNexusObject(go);
                    if (nexusObject)
                    {
                        CameraRaycastObjectRegistration.instance.RegisterObject(nexusObject, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a HighlightHandle to every linked nexus object; each call adds another component to the
    /// same objects, so Update calls it only once.
    /// </summary>
    public void RegisterNexusHighlightObjects()
    {
        if (!animationManager)
        {
            animationManager = NexusLoaderManager.instance.GetComponent<IxsaRa.Core.AnimationLinker>();
        }
        if (animationManager)
        {
            foreach (var objectGroup in objectGroups)
            {
                foreach (var go in objectGroup.objects)
                {
                    GameObject nexusObject = animationManager.GetLinkedNexusObject(go);
                    if (nexusObject)
                    {
                        nexusObject.AddComponent<HighlightHandle>();
                    }
                }
            }
        }
    }

    public int? GetHighlightedObjectIndex()
    {
        return highlight;
    }

    //sets the occluders to an opaque configuration
    private void SetOccludersToOpaque(Material material, Color color)
    {
        material.SetOverrideTag("RenderType", "");
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        material.SetInt("_ZWrite", 1);
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = 1;
        material.SetColor("_Color", color);
    }

    // sets the occluders to a transparent configuration
    private void SetOccludersToTransparent(Material material, Color color)
    {
        material.SetOverrideTag("RenderType", "Transparent");
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.EnableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        material.SetColor("_Color", color);
    }

    //traces hits of raycasts and sets highlights accordingly
    GameObject selectedObject;
    Vector3 hitPosition;
    /// <summary>
    /// A press (click true) records the object and point. The release (click false) highlights only
    /// when it is on the same object and within 0.025 units of the press point, so drags do not
    /// select, and it always clears the pending selection.
    /// </summary>
    public void UpdateSelectedObject(GameObject go, Vector3 selectPosition, bool click = true)
    {
        if (!click)
        {
            if (selectedObject != null && selectedObject == go)
            {
                if ((hitPosition - selectPosition).magnitude < 0.025f)
                {
                    Highlight(selectedObject);
                }
            }
            selectedObject = null;
        }
        else
        {
            selectedObject = go;
            hitPosition = selectPosition;
        }
    }
}
