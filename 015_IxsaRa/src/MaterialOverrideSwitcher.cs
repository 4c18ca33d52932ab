/*
 * Swaps the material of a set of nexus objects for one of three override materials, and Clear puts
 * the saved originals back. The set is either every RalbeTorNexusObject under the loader (Scene)
 * or the objects passed in (Group). Each object's current material is captured only while the list
 * is empty. ToggleOverrideBase decides whether to Clear, fills the list and calls one Enable
 * method. The color override also changes the ambient lighting and restores it from the database
 * when removed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa;
using Galdatec.RalbeTorNexus;

public class MaterialOverrideSwitcher : MonoBehaviour
{
    /// <summary>
    /// The first instance to reach Awake is kept; any later one destroys its own component.
    /// </summary>
    public static MaterialOverrideSwitcher instance { get; private set; }
    public enum OverrideMode
    {
        None,
        Scene,
        Group

    }
    public enum OverrideType
    {
        None,
        Wireframe,
        Color,
        Transparent
    }

    /// <summary>
    /// Starts as the material's own color, so passing an equal color to ToggleOverride skips
    /// SetColor.
    /// </summary>
    private Color overrideColor;
    private RalbeTorNexusObjectLoader nol;
    public Material _colorOverrideMaterial;
    public Material _wireframeOverrideMaterial;
    public Material _transparentOverrideMaterial;

    /// <summary>
    /// Objects under override, each paired with the material it had when captured. The list is kept
    /// across type changes in the same mode, so a restore never picks up an override material.
    /// </summary>
    private List<ObjectMaterial> _active_gameObjects;
    private bool isGeometryShaderSupported;

    /// <summary>
    /// Runs once on the next Clear, then is dropped.
    /// </summary>
    private List<Action> invokeAtClear;
    private OverrideType activeOverrideType;
    private OverrideMode activeOverrideMode;

    void Awake()
    {
        this.invokeAtClear= new List<Action>();
        // Read before the singleton check, so every instance, duplicates included, needs
        // _colorOverrideMaterial assigned.
        this.overrideColor = this._colorOverrideMaterial.color;
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }

        instance = this;
        nol = NexusLoaderManager.instance.loader;
        this._active_gameObjects = new List<ObjectMaterial>();
        this.isGeometryShaderSupported = true;
    }

    public void RegisterCallback(Action callback)
    {
        this.invokeAtClear.Add( callback );
    }

    public struct ObjectMaterial
    {
        public RalbeTorNexusObject nexusObject;
        public Material material;
    }

    public void Clear()
    {
        // Runs in registration order, then the list is emptied, so each registration fires on one
        // Clear only.
        for (int i = 0; i < this.invokeAtClear.Count; i++)
        {
            this.invokeAtClear[i]();
        }
        this.invokeAtClear.Clear();
        
        // Each Enable method sets activeOverrideType even when disabling, so the fields are reset
        // to None only after this switch.
        switch (activeOverrideType)
        {
            case OverrideType.Color: EnableColorOverride(false); break;
            case OverrideType.Wireframe: if (isGeometryShaderSupported) EnableWireframe(false); break;
            case OverrideType.Transparent: EnableTransparentOverride(false); break;
        }
        // Emptying the list makes the next toggle capture fresh materials.
        this._active_gameObjects.Clear();
        this.activeOverrideMode = OverrideMode.None;
        this.activeOverrideType = OverrideType.None;
    }


    public void ToggleOverride(OverrideMode mode, OverrideType type, bool reset, RalbeTorNexusObject[] nexusObjects = null)
    {
        this.ToggleOverrideBase(mode, type, reset, nexusObjects);
    }

    public void ToggleOverride(OverrideMode mode, OverrideType type, bool reset, Color color, RalbeTorNexusObject[] nexusObjects = null)
    {
        if (this.overrideColor != color)
        {
            this.overrideColor = color;
            _colorOverrideMaterial.SetColor("_Color", overrideColor);
        }
        this.ToggleOverrideBase(mode, type, reset, nexusObjects);
    }


    private void ToggleOverrideBase(OverrideMode mode, OverrideType type, bool reset, RalbeTorNexusObject[] nexusObjects = null)
    {
        // Clears when turning off, on reset, or when the mode changes. For example, Scene/Color
        // followed by Scene/Wireframe skips Clear and swaps materials directly, keeping the
        // captured list.
        if (type == OverrideType.None
            || mode == OverrideMode.None
            || this.activeOverrideMode != mode || reset)
        {
            this.Clear();
        }

        // Reset or None only turn the override off; a reset call with a valid mode and type does
        // not reapply anything.
        if (type == OverrideType.None || mode == OverrideMode.None || reset)
        {
            return;
        }

        // Only the type changed, so no Clear ran, and leaving Color must restore the database
        // lighting here.
        if (this.activeOverrideType == OverrideType.Color && type != OverrideType.Color)
        {
            LightingAndVisualizationManager.instance.ApplyAmbientLightingSettingsFromDB();
        }
        // The Enable call below sets the type again. If none runs, as for Wireframe without
        // geometry shader support, the type stays None.
        this.activeOverrideType = OverrideType.None;
        this.activeOverrideMode = OverrideMode.None;

        if (mode == OverrideMode.Group)
        {
            this.activeOverrideMode = OverrideMode.Group;
            // nexusObjects is read only while the list is empty, so a second Group call without
            // reset keeps the first group.
            if (this._active_gameObjects.Count == 0 && nexusObjects != null && nexusObjects.Length != 0)
            {
                for (int i = 0; i < nexusObjects.Length; i++)
                {
                    Material rendererMaterial = nexusObjects[i].GetMaterial();
                    ObjectMaterial om = new ObjectMaterial() { nexusObject = nexusObjects[i], material = rendererMaterial };
                    this._active_gameObjects.Add(om);
                }
            }
        }
        else
        {
            this.activeOverrideMode = OverrideMode.Scene;
            if (this._active_gameObjects.Count == 0)
            {
                // Captures the RalbeTorNexusObject components found under the loader at this
                // moment.
                RalbeTorNexusObject[] renderers = nol.GetComponentsInChildren<RalbeTorNexusObject>();
                for (int i = 0; i < renderers.Length; i++)
                {
                    Material rendererMaterial = renderers[i].GetMaterial();
                    ObjectMaterial om = new ObjectMaterial() { nexusObject = renderers[i], material = rendererMaterial };
                    this._active_gameObjects.Add(om);
                }
            }
        }

        switch (type)
        {
            case OverrideType.Color: this.EnableColorOverride(true); break;
            case OverrideType.Wireframe:
                if (this.isGeometryShaderSupported)
                {
                    this.EnableWireframe(true);
                }
                break;
            case OverrideType.Transparent: this.EnableTransparentOverride(true); break;
        }
    }



    private void EnableWireframe(bool flag)
    {
        // The type is set on both enable and disable.
        this.activeOverrideType = OverrideType.Wireframe;
        Debug.Log("EnableWireframeOverride: " + flag);
        if (flag)
        {
            for (int i = 0; i < this._active_gameObjects.Count; i++)
            {
                this._active_gameObjects[i].nexusObject.SetMaterial(this._wireframeOverrideMaterial);
            }
        }
        else
        {
            for (int i = 0; i < this._active_gameObjects.Count; i++)
            {
                this._active_gameObjects[i].nexusObject.SetMaterial(this._active_gameObjects[i].material);
            }
        }
    }

    private void EnableColorOverride(bool flag)
    {
        Debug.Log("EnableColorOverride: " + flag);
        this.activeOverrideType = OverrideType.Color;
        if (flag)
        {
            // Fixed three-color ambient lighting while the override is on; the false branch goes
            // back to the database settings.
            LightingAndVisualizationManager.instance.EnableTrilightAmbientLighting(new Color(1f, 1f, 1f), new Color(0.114f, 0.125f, 0.133f), new Color(0.047f, 0.043f, 0.035f));
            for (int i = 0; i < this._active_gameObjects.Count; i++)
            {
                this._active_gameObjects[i].nexusObject.SetMaterial(this._colorOverrideMaterial);
            }
        }
        else
        {
            LightingAndVisualizationManager.instance.ApplyAmbientLightingSettingsFromDB();
            for (int i = 0; i < this._active_gameObjects.Count; i++)
            {
                this._active_gameObjects[i].nexusObject.SetMaterial(this._active_gameObjects[i].material);
            }
        }
    }

    private void EnableTransparentOverride(bool flag)
    {
        this.activeOverrideType = OverrideType.Transparent;

        Debug.Log("EnableTransparentOverride: " + flag);
        if (flag)
        {
            for (int i = 0; i < this._active_gameObjects.Count; i++)
            {
                this._active_gameObjects[i].nexusObject.SetMaterial(this._transparentOverrideMaterial);
            }
        }
        else
        {
            for (int i = 0; i < this._active_gameObjects.Count; i++)
            {
                this._active_gameObjects[i].nexusObject.SetMaterial(this._active_gameObjects[i].material);
            }
        }
    }

    /// <summary>
    /// None after Clear, or when a wireframe request was skipped.
    /// </summary>
    public OverrideType GetActiveOverrideType()
    {
        return activeOverrideType;
    }
}
