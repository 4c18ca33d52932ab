/*
 * Controls a RalbeTorNexusObject through a single material read with GetMaterial and set with
 * SetMaterial. The starting material is captured in Awake as the restore target. Visibility
 * follows the same Default/ForceOn/ForceOff rules and home-position logic as the GLoD manager.
 * Stored visibility is replayed when the Nexus PVS runtime starts.
 */
using UnityEngine;
using UnityEngine.Events;

using Galdatec.RalbeTorNexus;

namespace IxsaRa.Core
{
    /// <summary>
    /// Visualization manager for RalbeTorNexus objects; the visibility logic matches the GLoD manager,
    /// but it toggles wantsToBeTraversed when PVS is not running.
    /// </summary>
    public class NexusObjectVisualizationManager : MonoBehaviour,IObjectVisualizationManager
    {

        /// <summary>
        /// Taken from the same GameObject in Awake; SaveCurrentAppearanceAsDefault dereferences it
        /// right away.
        /// </summary>
        RalbeTorNexusObject nxsObj;
        /// <summary>
        /// Restored both by Default render mode and by clearing the color override.
        /// </summary>
        private Material initialMaterial;
        private HomePositionStateObserver homePositionStateObserver;

        //data to keep visibility state for the case that home position is not attached before visibility is changes / set, observer is initialized in start so visibility data is set and written to pvs runtime appropriately
        private IObjectVisualizationManager.Visibility visibility = IObjectVisualizationManager.Visibility.Default;

        bool isGeometryShaderSupported = true;//used for wireframe mode only

        void Awake()
        {
            nxsObj = GetComponent<RalbeTorNexusObject>();
            // Captures the material before any render mode or color override is applied.
            SaveCurrentAppearanceAsDefault();

            // Requires NexusLoaderManager.instance to exist before this Awake runs.
            NexusLoaderManager.instance.pvsRuntimeRunningChangedEvent.AddListener(OnPVSRuntimeRunningChangedEvent);
        }

        void Start()
        {
            homePositionStateObserver = gameObject.GetComponent<HomePositionStateObserver>();
            if (homePositionStateObserver != null)
            {
                homePositionStateObserver.onHomePositionStateChangedEvent.AddListener(flag =>
                {
                    EvaluateVisibilityBasedOnHomePositionState(flag);
                });
            }
        }

        private void OnPVSRuntimeRunningChangedEvent(bool flag)
        {
            if (flag == true)
            {
                SetVisibility(visibility); //trigger setvisibility again in case the home position is not yet connected. --> Visibility setting is only saved in pvs is no pvsruntime is running
            }
        }

        public void SetVisibility(IObjectVisualizationManager.Visibility v)
        {
            // Stored before the null check so the PVS start event can replay it.
            visibility = v;

            if (nxsObj == null)
                return;

            if (v == IObjectVisualizationManager.Visibility.Default)
            {
                if (homePositionStateObserver != null)
                {
                    EvaluateVisibilityBasedOnHomePositionState(homePositionStateObserver.GetOnHomePositionState());
                }
                else
                {
                    ApplyVisibilityStateDefault();
                }
            }
            else if (v == IObjectVisualizationManager.Visibility.ForceOn)
            {
                ApplyVisibilityStateForceOn();
            }
            else if (v == IObjectVisualizationManager.Visibility.ForceOff)
            {
                ApplyVisibilityStateForceOff();
            }
        }

        private void ApplyVisibilityStateDefault()
        {
            this.visibility = IObjectVisualizationManager.Visibility.Default;
            if (NexusLoaderManager.instance.pvsRuntime.running)
            {
                NexusLoaderManager.instance.pvsRuntime.RemoveObjectFromBlackList((ushort)nxsObj.objectId);
                NexusLoaderManager.instance.pvsRuntime.RemoveObjectFromWhiteList((ushort)nxsObj.objectId);
            }
            else
            {
                // Default and ForceOn both allow traversal when PVS is off; they differ only in
                // whitelisting while PVS runs.
                nxsObj.wantsToBeTraversed = true;
            }
        }

        private void ApplyVisibilityStateForceOn()
        {
            this.visibility = IObjectVisualizationManager.Visibility.ForceOn;

            if (NexusLoaderManager.instance.pvsRuntime.running)
            {
                NexusLoaderManager.instance.pvsRuntime.RemoveObjectFromBlackList((ushort)nxsObj.objectId);
                NexusLoaderManager.instance.pvsRuntime.AddObjectToWhiteList((ushort)nxsObj.objectId);
            }
            else
            {
                nxsObj.wantsToBeTraversed = true;
            }
        }

        private void ApplyVisibilityStateForceOff()
        {
            this.visibility = IObjectVisualizationManager.Visibility.ForceOff;

            if (NexusLoaderManager.instance.pvsRuntime.running)
            {
                NexusLoaderManager.instance.pvsRuntime.AddObjectToBlackList((ushort)nxsObj.objectId);
                NexusLoaderManager.instance.pvsRuntime.RemoveObjectFromWhiteList((ushort)nxsObj.objectId);
            }
            else
            {
                nxsObj.wantsToBeTraversed = false;
            }
        }

        /// <summary>
        /// With home true, Default or ForceOn become Default; with home false, Default becomes
        /// ForceOn and is stored as ForceOn. ForceOff is left alone.
        /// </summary>
        private void EvaluateVisibilityBasedOnHomePositionState(bool homePosFlag)
        {

            //show visible if hided state set in debugoptions allows object to be shown 
            if (homePosFlag)
            {
                if (this.visibility == IObjectVisualizationManager.Visibility.Default || this.visibility == IObjectVisualizationManager.Visibility.ForceOn)
                {
                    ApplyVisibilityStateDefault();
                }

            }

            if (!homePosFlag)
            {
                if (this.visibility == IObjectVisualizationManager.Visibility.Default)
                {
                    ApplyVisibilityStateForceOn();
                }
            }
        }

        /// <summary>
        /// The mode is not stored, and setting Default reloads initialMaterial, which also drops
        /// any color override.
        /// </summary>
        public void SetRenderMode(IObjectVisualizationManager.RenderMode r)
        {
            if (nxsObj == null)
                return;

            if (r == IObjectVisualizationManager.RenderMode.Default)
            {
                nxsObj.SetMaterial(initialMaterial);
            }
            else if (r == IObjectVisualizationManager.RenderMode.Transparent)
            {
                nxsObj.SetMaterial(MaterialOverrideSwitcher.instance._transparentOverrideMaterial);
            }
            else if (r == IObjectVisualizationManager.RenderMode.Wireframe)
            {
                if (isGeometryShaderSupported)
                    nxsObj.SetMaterial(MaterialOverrideSwitcher.instance._wireframeOverrideMaterial);
                else
                    Debug.Log("Visualization Mode <" + r.ToString() + "> not supported on current platform!");
            }
        }

        public void SetColorOverride(Color? color)
        {
            if (nxsObj == null)
                return;

            if (color != null)
            {
                // Copies the current material so the tint does not touch a shared asset. In
                // Transparent mode, for example, the tint lands on a copy of the transparent
                // override. Each call makes a new Material.
                Material m = new Material(nxsObj.GetMaterial());
                m.SetColor("_Color", color.Value);
                nxsObj.SetMaterial(m);
            }
            else
            {
                // Null restores initialMaterial, so it also undoes any non-default render mode.
                nxsObj.SetMaterial(initialMaterial);
            }
        }

        public void EnableBoundingBox(bool flag) { }

        public void SaveCurrentAppearanceAsDefault() {
            // Later Default render mode and cleared color overrides return to this material.
            initialMaterial = nxsObj.GetMaterial();
        }
    }
}
