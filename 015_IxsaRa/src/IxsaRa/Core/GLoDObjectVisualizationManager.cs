/*
 * Drives visibility, render mode, color and bounding box for a GLoDObject whose geometry arrives
 * as GLBs through its onLoaded event. The current render mode and color override are stored so
 * that each GLB loaded later gets them on arrival. Each renderer's first material is recorded so
 * that Default mode can restore it. Visibility goes through the loader manager's PVS runtime black
 * and white lists while it runs, and through Hide/UnHide otherwise. The stored state is replayed
 * when the runtime starts. With a HomePositionStateObserver present, Default visibility follows
 * the home position state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.GLoD;

namespace IxsaRa.Core
{
    public class GLoDObjectVisualizationManager : MonoBehaviour, IObjectVisualizationManager
    {

        /// <summary>
        /// Set in Awake; SetVisibility, SetColorOverride and material application return early
        /// while it is null.
        /// </summary>
        GLoDObject glod;

        /// <summary>
        /// Maps each renderer GameObject of the loaded GLBs to the material that Default render mode brings back.
        /// </summary>
        Dictionary<GameObject, Material> initialMaterialDict = new Dictionary<GameObject, Material>();

        /// <summary>
        /// Replayed onto every GLB that loads after the mode was chosen.
        /// </summary>
        private IObjectVisualizationManager.RenderMode currentRenderMode = IObjectVisualizationManager.RenderMode.Default;
        private Color? currentOverwriteColor = null;

        /// <summary>
        /// Looked up in Start, so a SetVisibility before Start takes the no-observer path.
        /// </summary>
        private HomePositionStateObserver homePositionStateObserver;

        //data to keep visibility state for the case that home position is not attached before visibility is changes / set, observer is initialized in start so visibility data is set and written to pvs runtime appropriately
        private IObjectVisualizationManager.Visibility visibility = IObjectVisualizationManager.Visibility.Default;

        /// <summary>
        /// Created on first use. Enable(false) destroys it, after which Unity's null check is true
        /// and the next call instantiates a fresh one.
        /// </summary>
        private BoundingBoxVisualization bbVis;

        bool isGeometryShaderSupported = true;//used for wireframe mode only

        /// <summary>
        /// False until the first Apply* call; read through GetIsVisibleFlag and broadcast by
        /// visibilityChangedEvent.
        /// </summary>
        private bool isVisibleFlag = false;
        public UnityEvent<bool> visibilityChangedEvent = new UnityEvent<bool>();

        void Awake()
        {
            glod = GetComponent<GLoDObject>();
            // Runs once per loaded GLB root, which can happen many times as geometry streams in.
            glod.onLoaded.AddListener(go =>
            {
                foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // The material of each renderer is kept, keyed by the renderer's
                    // GameObject.
                    if (!initialMaterialDict.ContainsKey(mr.gameObject))
                        initialMaterialDict.Add(mr.gameObject, mr.sharedMaterial);
                }

                // Default mode needs no work here because a fresh GLB already carries its own
                // materials.
                if (currentRenderMode == IObjectVisualizationManager.RenderMode.Transparent)
                {
                    ApplyMaterialForGLBObject(go, MaterialOverrideSwitcher.instance._transparentOverrideMaterial);
                }
                else if (currentRenderMode == IObjectVisualizationManager.RenderMode.Wireframe)
                {
                    if (isGeometryShaderSupported)
                        ApplyMaterialForGLBObject(go, MaterialOverrideSwitcher.instance._wireframeOverrideMaterial);
                    else
                        Debug.Log("Visualization Mode <" + currentRenderMode.ToString() + "> not supported on current platform!");
                }

                //Apply color override (if it exists) after rendermode so that the rendering is not overwritten in the end
                SetColorForGLBObject(go, currentOverwriteColor);
            });

            // Requires GLoDLoaderManager.instance to exist before this Awake runs.
            GLoDLoaderManager.instance.pvsRuntimeRunningChangedEvent.AddListener(OnPVSRuntimeRunningChangedEvent);
        }

        void Start()
        {
            homePositionStateObserver = gameObject.GetComponent<HomePositionStateObserver> ();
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
            // Stored before the null check so a later replay from the PVS event can apply it.
            visibility = v;

            if (glod == null)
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
            // While PVS runs, removing the id from both lists lets the runtime decide visibility
            // on its own.
            if (GLoDLoaderManager.instance.pvsRuntime.running)
            {
                GLoDLoaderManager.instance.pvsRuntime.RemoveObjectFromBlackList((ushort)glod.objectId);
                GLoDLoaderManager.instance.pvsRuntime.RemoveObjectFromWhiteList((ushort)glod.objectId);
            }
            else
                glod.UnHide();

            isVisibleFlag = true;
            visibilityChangedEvent.Invoke(isVisibleFlag);
        }

        private void ApplyVisibilityStateForceOn()
        {
            this.visibility = IObjectVisualizationManager.Visibility.ForceOn;

            if (GLoDLoaderManager.instance.pvsRuntime.running)
            {
                GLoDLoaderManager.instance.pvsRuntime.RemoveObjectFromBlackList((ushort)glod.objectId);
                GLoDLoaderManager.instance.pvsRuntime.AddObjectToWhiteList((ushort)glod.objectId);
            }

            else
                glod.UnHide();

            isVisibleFlag = true;
            visibilityChangedEvent.Invoke(isVisibleFlag);
        }

        private void ApplyVisibilityStateForceOff()
        {
            this.visibility = IObjectVisualizationManager.Visibility.ForceOff;

            if (GLoDLoaderManager.instance.pvsRuntime.running)
            {
                GLoDLoaderManager.instance.pvsRuntime.AddObjectToBlackList((ushort)glod.objectId);
                GLoDLoaderManager.instance.pvsRuntime.RemoveObjectFromWhiteList((ushort)glod.objectId);
            }
            else
                glod.Hide();

            isVisibleFlag = false;
            visibilityChangedEvent.Invoke(isVisibleFlag);
        }

        public bool GetIsVisibleFlag()
        {
            return isVisibleFlag;
        }

        /// <summary>
        /// With home true, Default or ForceOn resolves to the Default state. With home false,
        /// Default resolves to ForceOn, which stores ForceOn. That stored ForceOn is why the
        /// home-true branch also accepts ForceOn: returning home turns it back into Default.
        /// ForceOff is never changed here.
        /// </summary>
        private void EvaluateVisibilityBasedOnHomePositionState(bool homePosFlag)
        {

            //show visible if hided state set in debugoptions allows object to be shown 
            if (homePosFlag)
            {
                if(this.visibility == IObjectVisualizationManager.Visibility.Default || this.visibility == IObjectVisualizationManager.Visibility.ForceOn)
                {
                    ApplyVisibilityStateDefault();
                }

            }

            if (!homePosFlag)
            {
                if(this.visibility == IObjectVisualizationManager.Visibility.Default)
                {
                    ApplyVisibilityStateForceOn();
                }
            }
        }

        /// <summary>
        /// Stored even when glod is null, so newly loaded GLBs still pick it up.
        /// </summary>
        public void SetRenderMode(IObjectVisualizationManager.RenderMode r)
        {
            currentRenderMode = r;

            if (currentRenderMode == IObjectVisualizationManager.RenderMode.Default)
            {
                ApplyMaterialForGLoDObject();
            }
            else if (currentRenderMode == IObjectVisualizationManager.RenderMode.Transparent)
            {
                ApplyMaterialForGLoDObject(MaterialOverrideSwitcher.instance._transparentOverrideMaterial);
            }
            else if (currentRenderMode == IObjectVisualizationManager.RenderMode.Wireframe)
            {
                if (isGeometryShaderSupported)
                    ApplyMaterialForGLoDObject(MaterialOverrideSwitcher.instance._wireframeOverrideMaterial);
                else
                    Debug.Log("Visualization Mode <" + currentRenderMode.ToString() + "> not supported on current platform!");
            }
        }

        //Set a defined material to all children which should be show within the glod. If material is not defined, the initial / default material is used.
        private void ApplyMaterialForGLoDObject(Material material=null)
        {
            if (glod == null)
                return;

            // Restores recorded materials on every renderer under this object; renderers missing
            // from the dictionary keep their current material.
            if (material == null)
            {
                // Default where all initial materials are set
                foreach (MeshRenderer mr in gameObject.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (initialMaterialDict.ContainsKey(mr.gameObject))
                        mr.material = initialMaterialDict[mr.gameObject];
                }
            }
            else
            {
                foreach (GLBObject glb in glod.GetComponentsInChildren<GLBObject>(true))
                {
                    ApplyMaterialForGLBObject(glb.gameObject, material);
                }
            }
        }

        private void ApplyMaterialForGLBObject(GameObject glb, Material material)
        {
            foreach (MeshRenderer mr in glb.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Every renderer gets the same override material; a later color override reads
                // mr.material, which makes per-renderer copies.
                mr.material = material;
            }
        }

        public void SetColorOverride(Color? color)
        {
            if (glod == null)
                return;

            // Clearing to null only stops future tinting; tints already written stay until
            // materials are reassigned.
            this.currentOverwriteColor = color;

            if (color != null)
            {
                foreach (GLBObject glb in glod.GetComponentsInChildren<GLBObject>(true))
                {
                    SetColorForGLBObject(glb.gameObject, color);
                }
            }

        }

        private void SetColorForGLBObject(GameObject glb, Color? color)
        {
            if (color != null)
            {
                foreach (MeshRenderer mr in glb.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Reading mr.material instantiates a per-renderer copy, so the shared override
                    // material itself is not tinted.
                    mr.material.SetColor("_Color", color.Value);
                }
            }
        }

        /// <summary>
        /// Replaces the recorded originals with the current material instances, so later Default
        /// mode brings back today's look, overrides included.
        /// </summary>
        public void SaveCurrentAppearanceAsDefault()
        {
            initialMaterialDict.Clear();

            foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!initialMaterialDict.ContainsKey(mr.gameObject))
                    initialMaterialDict.Add(mr.gameObject, mr.material);
            }
        }

        public void EnableBoundingBox(bool flag)
        {
            GetBoundingBoxVisualization().Enable(flag);
        }

        BoundingBoxVisualization GetBoundingBoxVisualization()
        {
            if (bbVis == null)
            {

                // Resources.Load returns null if no BoundingBoxVisualization exists at this path.
                // The clone is parented here and runs its Awake during Instantiate, so its
                // geometry exists before SetBounds.
                bbVis = Instantiate(
                    Resources.Load<BoundingBoxVisualization>("Prefabs/BoundingBoxVisualization"),
                    gameObject.transform
                );

                // Bounds come from the GLoD configuration and are applied in the clone's local
                // space.
                bbVis.SetBounds(new Bounds(glod.cfg.bboxCenter, glod.cfg.bboxSize));
            }
            return bbVis;
        }

    }

}
