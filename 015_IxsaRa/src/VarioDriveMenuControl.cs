/*
 * Networked menu for the vario drive model that switches a shared flow visualization and
 * highlights named groups of parts. Flow visualization state lives in a NetworkProperty, so every
 * client applies changes through ApplyflowVisEnabled. Highlighting swaps each MeshRenderer in a
 * group to highlightMaterial and each occluder renderer to occluderMaterial. Every replaced
 * material is recorded in objectStructs so unhighlighting can put it back. Highlighting also draws
 * a line from the group's mean geometry center to a label placed relative to velbevoRoot, and it
 * switches flow visualization off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TelneMex;

public class VarioDriveMenuControl : NetworkObject
{

    public Button flowVisualization;
    public TMP_Text drivingVelocityText;

    [Serializable]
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

    [Serializable]
    public struct ObjectGroupStruct
    {
        /// <summary>
        /// name is shown on the label, labelPos is in velbevoRoot's local space, and objects and
        /// occluders are whole subtrees.
        /// </summary>
        public string name;
        public Vector3 labelPos;
        public List<GameObject> objects;
        public List<GameObject> occluders;
    }

    public List<ObjectGroupStruct> objectGroups;

    [SerializeField]
    public Material highlightMaterial;

    [SerializeField]
    public Material occluderMaterial;

    /// <summary>
    /// One entry per overridden renderer, removed again when its material is restored.
    /// </summary>
    List<ObjectStruct> objectStructs = new List<ObjectStruct>();

    public GameObject velbevoRoot;

    public GameObject label;
    public TMP_Text lapelText;
    public LineRenderer lineRenderer;


    public VarioDriveController varioDriveController;
    public FlowVisualizationControl flowVisualizationControl;

    /// <summary>
    /// Index into objectGroups of the highlighted group, or null when none is highlighted.
    /// </summary>
    private int? highlightedGroup = null;
    private NetworkProperty<bool> flowVisEnabled;


    protected override void Awake()
    {
        flowVisEnabled = new NetworkProperty<bool>(ApplyflowVisEnabled);

        AddProperty(nameof(flowVisEnabled), flowVisEnabled);

        base.Awake();
    }

    protected override void Start()
    {

        // The button listener is attached only when a drive controller is assigned.
        if (varioDriveController)
        {
            flowVisualization.onClick.AddListener(ToggleFlowVisualization);
        }

        base.Start();
    }

    private void UpdateLabelConnectionLines(ObjectGroupStruct ogs)
    {
        // Maps labelPos from velbevoRoot's local space to world space, with scale included.
        // Example: root at (1,0,0), no rotation, scale 2, labelPos (0,1,0) gives (1,2,0). The
        // translation column m03/m13/m23 holds that point.
        Matrix4x4 labelTransformMatrix = Matrix4x4.TRS(velbevoRoot.transform.position,
            velbevoRoot.transform.rotation, velbevoRoot.transform.lossyScale) * Matrix4x4.Translate(ogs.labelPos);

        Vector3 labelPos = new Vector3(labelTransformMatrix.m03, labelTransformMatrix.m13, labelTransformMatrix.m23);


        Vector3 centerSum = Vector3.zero;
        int geoCount = 0;

        // Each listed object adds one point, the mean of its own renderer centers, so an object
        // with many meshes counts the same as an object with one.
        foreach (GameObject go in ogs.objects)
        {
            Vector3? geoCenter = GetGeometryCenterOfSubgraph(go);
            if(geoCenter.HasValue)
            {
                centerSum += geoCenter.Value;
                geoCount++;
            }
        }

        // A group without any MeshRenderer leaves the line and label untouched.
        if(geoCount > 0)
        {
            Vector3 highlightedObjectsPosLocalCenter = centerSum / geoCount;

            Vector3[] positions = new Vector3[]
            {
                highlightedObjectsPosLocalCenter,
                labelPos
            };

            lineRenderer.startWidth = 0.01f;
            lineRenderer.endWidth = 0.01f;
            lineRenderer.positionCount = 2;
            lineRenderer.SetPositions(positions);
            lineRenderer.enabled = true;
            label.transform.position = labelPos;
            lapelText.text = ogs.name;
            label.SetActive(true);
        }
    }

    private void ToggleFlowVisualization()
    {
        TakeOwnership();
        flowVisEnabled.Get();
        // Ownership is taken first so the flipped value can be written.
        flowVisEnabled.SetIfChanged(!flowVisEnabled.Get());

        if (flowVisEnabled.Get())
        {
            // CloseFlowVisualization is handed to MaterialOverrideSwitcher each time flow
            // visualization is switched on.
            MaterialOverrideSwitcher.instance.RegisterCallback(CloseFlowVisualization);
        }
    }

    public void CloseFlowVisualization()
    {
        TakeOwnership();
        flowVisEnabled.SetIfChanged(false);
    }

    private void ApplyflowVisEnabled(bool enableFlowVis)
    {
        // Runs whenever the networked flag changes, whether the change was local or remote.
        flowVisualizationControl.EnableFlowVisualization(enableFlowVis);
    }

    private void ApplyHighlightedObject(int highlightedObject)
    {
        // The currently stored group is passed as the previous one.
        ToggleHighlightGroup(highlightedObject, highlightedGroup);
    }

    public void ToggleHighlightGroup(int? newGroup, int? prevHighlightedGroup)
    {
        // The previous group is restored first, so its original materials are back before a new
        // group records materials. Both indices must be valid in objectGroups.
        if (prevHighlightedGroup != null)
        {
            UnhighlightGroup(objectGroups[prevHighlightedGroup.Value]);
        }

        if (flowVisEnabled.Get())
        {
            flowVisualizationControl.EnableFlowVisualization(false);
            // Flow visualization is switched off both directly and through the property whenever a
            // group is toggled.
            flowVisEnabled.SetValue(false);
        }

        if (newGroup != null)
        {
            HighlightGroup(objectGroups[newGroup.Value]);
        }

        // Recorded even when null, which leaves no group highlighted.
        highlightedGroup = newGroup;
    }

    private void UnhighlightGroup(ObjectGroupStruct ogs)
    {
        foreach (GameObject go in ogs.objects)
        {
            UnhighlightRecursively(go);
        }

        foreach (GameObject go in ogs.occluders)
        {
            OccluderOriginalMaterialRecursively(go);
        }
    }

    private void UnhighlightRecursively(GameObject go)
    {
        // Restore original material.
        ObjectStruct? curObjStruct = GetObjectStruct(go);
        // Objects without a MeshRenderer or without an entry are only descended into.
        if (go.GetComponent<MeshRenderer>() && curObjStruct != null)
        {
            ObjectStruct os = curObjStruct.Value;
            go.GetComponent<MeshRenderer>().material = os.material;
            objectStructs.Remove(os);
        }

        // Parse all child objects.
        foreach (Transform t in go.transform)
        {
            UnhighlightRecursively(t.gameObject);
        }
    }

    private void OccluderOriginalMaterialRecursively(GameObject go)
    {
        // Restore original material.
        ObjectStruct? curObjStruct = GetObjectStruct(go);
        if (go.GetComponent<MeshRenderer>() && curObjStruct != null)
        {
            ObjectStruct os = curObjStruct.Value;
            go.GetComponent<MeshRenderer>().material = os.material;
            objectStructs.Remove(os);
        }

        // Parse all child objects.
        foreach (Transform t in go.transform)
        {
            OccluderOriginalMaterialRecursively(t.gameObject);
        }
    }

    private void HighlightGroup(ObjectGroupStruct ogs)
    {
        foreach (GameObject go in ogs.objects)
        {
            HighlightRecursively(go);
        }

        // The label line is placed after the group's materials are swapped and before its
        // occluders are overridden.
        UpdateLabelConnectionLines(ogs);

        foreach (GameObject go in ogs.occluders)
        {
            OccluderTransparencyRecursively(go);
        }
    }

    private void HighlightRecursively(GameObject go)
    {
        // Highlight object by overriding its material.
        if (go.GetComponent<MeshRenderer>())
        {
            // The current material is recorded before highlightMaterial replaces it.
            objectStructs.Add(new ObjectStruct(go, go.GetComponent<MeshRenderer>().material));
            go.GetComponent<MeshRenderer>().material = highlightMaterial;
        }

        // Parse all child objects.
        foreach (Transform t in go.transform)
        {
            HighlightRecursively(t.gameObject);
        }
    }

    private void OccluderTransparencyRecursively(GameObject go)
    {
        if (go.GetComponent<MeshRenderer>())
        {
            // The occluder's current material is recorded before occluderMaterial replaces it.
            objectStructs.Add(new ObjectStruct(go, go.GetComponent<MeshRenderer>().material));
            go.GetComponent<MeshRenderer>().material = occluderMaterial;
        }

        // Parse all child objects.
        foreach (Transform t in go.transform)
        {
            OccluderTransparencyRecursively(t.gameObject);
        }
    }

    /// <summary>
    /// Linear search of objectStructs. Returns null when the object has no recorded override.
    /// </summary>
    private ObjectStruct? GetObjectStruct(GameObject go)
    {
        foreach (ObjectStruct ohs in objectStructs)
        {
            if (ohs.gameObject == go)
            {
                return ohs;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the mean of all MeshRenderer bounds centers in the subtree, or null when there are
    /// none, so no division by zero happens.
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
        // Try to get mesh center.
        Vector3? geoCenter = GetGeometryCenter(go);
        if (geoCenter != null)
        {
            centerSum += geoCenter.Value;
            geoCount++;
        }

        // Continue child node search.
        foreach (Transform t in go.transform)
        {
            GetGeometryCenterRecursively(t.gameObject, ref centerSum, ref geoCount);
        }
    }

    private Vector3? GetGeometryCenter(GameObject go)
    {
        // Check whether game object is mesh object.
        if (go.GetComponent<MeshRenderer>() != null)
        {
            // Renderer bounds are a world-space box, so the center is a world position.
            return go.GetComponent<MeshRenderer>().bounds.center;
        }

        return null;
    }

    /// <summary>
    /// Restores the highlighted group, hides the label and clears the stored index.
    /// </summary>
    private void DisableHighlight()
    {
        if (highlightedGroup != null)
        {
            UnhighlightGroup(objectGroups[highlightedGroup.Value]);
        }

        // Clear label canvases.
        label.SetActive(false);

        highlightedGroup = null;
    }
}
