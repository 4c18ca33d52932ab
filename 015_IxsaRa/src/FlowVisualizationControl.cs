/*
 * Drives a flow visualization made of three groups of objects with FlowBehavior (pump, front and
 * rear), which are switched on or off, given a speed and reversed together. Occluders are made
 * transparent while the visualization is on. Start gives each occluder a MaterialStruct with
 * opaque and transparent materials, flips direction once on active components, and caches the
 * AnimationLinker. Enabling raises enableFlowVisEvent first, then updates the flow components. It
 * then collects the RalbeTorNexusObject linked to each occluder and requests a transparent group
 * override from MaterialOverrideSwitcher. Disabling clears the switcher.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.Navigation;
using Galdatec.RalbeTorNexus;
using IxsaRa.Behavior;

public class FlowVisualizationControl : MonoBehaviour
{
    /// <summary>
    /// Listeners receive the new enabled state.
    /// </summary>
    public class EnableFlowVisEvent : UnityEngine.Events.UnityEvent<bool> {}
    public EnableFlowVisEvent enableFlowVisEvent = new EnableFlowVisEvent();



    public Material default_mat;
    public Material transparent_mat;

    /// <summary>
    /// Each entry needs a FlowBehavior component, because GetComponent results are used without a
    /// null check.
    /// </summary>
    public GameObject[] pumpFlowVisComponents;
    public GameObject[] frontFlowVisComponents;
    public GameObject[] rearFlowVisComponents;
    public GameObject[] occluders;

    private bool flowVisEnabled = false;

    #region Animation Manager
    private AnimationLinker animationManager;
    #endregion

    private List<ObjectStruct> objectStructs = new List<ObjectStruct>();

    private Dictionary<GameObject, Color> originalColors;
    private Dictionary<GameObject, Material> originalMaterials;


    /// <summary>
    /// Pairs an object with a material; GetObjectStruct searches objectStructs for these by object.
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

    // Start is called before the first frame update
    void Start()
    {
        InitMaterials();

        // Runs once at start, so every component active at that moment begins with its direction
        // switched from its own initial setting.
        SwitchDirection();

        // EnableFlowVisualization(true) calls GetLinkedNexusObject on this, so it must not run
        // before Start.
        animationManager = AnimationLinker.instance;

        originalColors = new Dictionary<GameObject, Color>();
        originalMaterials = new Dictionary<GameObject, Material>();
    }

    // Update is called once per frame
    void Update()
    {
    }

    private void InitMaterials()
    {
        foreach (GameObject obj in occluders)
        {
            // Occluders that already carry a MaterialStruct keep their existing materials; only
            // the missing ones are filled with default_mat and transparent_mat.
            if (!obj.TryGetComponent(out MaterialStruct mS))
            {
                obj.AddComponent<MaterialStruct>();

                obj.GetComponent<MaterialStruct>().opaque = default_mat;
                obj.GetComponent<MaterialStruct>().transparent = transparent_mat;
            }
        }
    }

    public void EnableFlowVisualization(bool flag)
    {
        flowVisEnabled = flag;
        // Listeners are notified before any flow component or material has changed.
        enableFlowVisEvent.Invoke(flowVisEnabled);

        UpdateFlowState(flag);

        if(flowVisEnabled)
        {
            List <RalbeTorNexusObject> ralbetorNexusObjects = new List<RalbeTorNexusObject>();

            foreach (GameObject obj in occluders)
            {
                // Occluders without a linked nexus object, or without a RalbeTorNexusObject, are left
                // out of the override.
                GameObject nexusGO = animationManager.GetLinkedNexusObject(obj);

                if (nexusGO != null)
                {
                    RalbeTorNexusObject nexusObject = nexusGO.GetComponent<RalbeTorNexusObject>();

                    if (nexusObject != null)
                    {
                        ralbetorNexusObjects.Add(nexusObject);
                    }
                }
            }

            // If no occluder has a linked nexus object, an empty array is still passed to the
            // switcher.
            MaterialOverrideSwitcher.instance.ToggleOverride(MaterialOverrideSwitcher.OverrideMode.Group, MaterialOverrideSwitcher.OverrideType.Transparent, false, ralbetorNexusObjects.ToArray());
        }
        else
        {
            // Turning off does not undo the specific group; it calls Clear on the switcher.
            MaterialOverrideSwitcher.instance.Clear();
        }
    }

    private void UpdateFlowState(bool state)
    {
        foreach (GameObject obj in pumpFlowVisComponents)
        {
            // Objects with activeSelf false are skipped, so a component hidden at toggle time
            // keeps its previous activated state.
            if(obj.activeSelf)
            {
                obj.GetComponent<FlowBehavior>().SetActivated(state);
            }
        }

        foreach (GameObject obj in frontFlowVisComponents)
        {
            if (obj.activeSelf)
            {
                obj.GetComponent<FlowBehavior>().SetActivated(state);
            }
        }

        foreach (GameObject obj in rearFlowVisComponents)
        {
            if (obj.activeSelf)
            {
                obj.GetComponent<FlowBehavior>().SetActivated(state);
            }
        }
    }

    public void SwitchDirection(bool distribute= true)
    {
        foreach (GameObject obj in pumpFlowVisComponents)
        {
            if (obj.activeSelf)
            {
                // The same activeSelf filter applies here, so inactive components are not
                // reversed.
                obj.GetComponent<FlowBehavior>().SwitchFlowDirection();
            }
        }

        foreach (GameObject obj in frontFlowVisComponents)
        {
            if (obj.activeSelf)
            {
                obj.GetComponent<FlowBehavior>().SwitchFlowDirection();
            }
        }

        foreach (GameObject obj in rearFlowVisComponents)
        {
            if (obj.activeSelf)
            {
                obj.GetComponent<FlowBehavior>().SwitchFlowDirection();
            }
        }
    }

    public void UpdateUniforms()
    {
        
    }

    /// <summary>
    /// Unlike the toggle and direction loops, the speed setters do not check activeSelf, so
    /// inactive components also receive the new speed.
    /// </summary>
    public void SetPumpFlowVelocity(float value)
    {
        foreach (GameObject obj in pumpFlowVisComponents)
        {
            obj.GetComponent<FlowBehavior>().UpdateFlowSpeed(value, 0);
        }
    }

    public void SetFrontFlowVelocity(float value)
    {
        foreach (GameObject obj in frontFlowVisComponents)
        {
            obj.GetComponent<FlowBehavior>().UpdateFlowSpeed(value, 0);
        }
    }

    public void SetRearFlowVelocity(float value)
    {
        foreach (GameObject obj in rearFlowVisComponents)
        {
            obj.GetComponent<FlowBehavior>().UpdateFlowSpeed(value, 0);
        }
    }
    public bool IsEnabled()
    {
        return flowVisEnabled;
    }

    /// <summary>
    /// This is a linear search, and a nullable return lets "not found" be told apart from a default
    /// struct.
    /// </summary>
    private ObjectStruct? GetObjectStruct(GameObject go)
    {
        foreach (ObjectStruct objStruct in objectStructs)
        {
            if (objStruct.gameObject == go)
            {
                return objStruct;
            }
        }
        return null;
    }
}
