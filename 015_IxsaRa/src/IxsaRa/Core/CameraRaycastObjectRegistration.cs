/*
 * Tracks the scene objects registered for camera raycasting and ties each one to an ID from
 * LookupTable.Instance, where an ID of 0 means not registered. RegisterObject gets an ID for an
 * object and writes it into its materials, or hands it to a RalbeTorNexusObject or GLoD.GLoDObject
 * component, then walks the children. DeregisterObject frees the ID and drops the object from the
 * list. The static instance is the only copy that keeps working: later copies destroy themselves,
 * and OnDisable does its cleanup only for the instance.
 */
using System.Collections.Generic;
using IxsaRa.CameraRaycast;
using UnityEngine;

namespace IxsaRa.Core
{
    public class CameraRaycastObjectRegistration : MonoBehaviour
    {
        /// <summary>
        /// Objects this component registered, kept so that DeregisterAllSceneObjects can undo them
        /// without walking the scene.
        /// </summary>
        private List<GameObject> registeredSceneObjects = new List<GameObject>();
        
        public static CameraRaycastObjectRegistration instance { get; private set; }
        
        void Awake()
        {
            // A second copy destroys only this component, not its GameObject, and leaves instance
            // pointing at the first copy.
            if (instance != null && instance != this)
            {
                Destroy(this);
            }
            else
            {
                instance = this;
            }
        }

        private void OnDisable()
        {
            // Disabled copies that lost the singleton check must not clean up the shared lookup
            // table.
            if (instance != this)
            {
                return;
            }
            LookupTable.Instance.CleanUp();
            registeredSceneObjects.Clear();
        }

        public void Clear()
        {
            DeregisterAllSceneObjects();
            // Clears entries whose lookup ID was already 0, which DeregisterObject skipped and so
            // left in the list.
            registeredSceneObjects.Clear();
        }

        public void DeregisterAllSceneObjects()
        {
            // Iterates over a copy because DeregisterObject removes items from
            // registeredSceneObjects, which would break a loop over the list itself; recursion is
            // off because every registered child has its own entry.
            foreach (GameObject go in new List<GameObject>(registeredSceneObjects.ToArray()))
            {
                DeregisterObject(go, false);
            }
        }

        public void RegisterObject(GameObject go, bool recursive = true)
        {
            // Objects that already have a nonzero ID are not registered twice, but their children
            // are still visited below.
            if (LookupTable.Instance.GetGameObjectID(go) == 0)
            {
                int registeredId = LookupTable.Instance.RegisterGameObject(go);

                registeredSceneObjects.Add(go);
                
                MeshRenderer meshRendererGO = go.GetComponent<MeshRenderer>();
                if (meshRendererGO != null)
                {
                    // Renderer.materials hands back this renderer's own material instances, so the
                    // tag and objectId do not reach other renderers that share the asset.
                    foreach (Material mat in meshRendererGO.materials)
                    {
                        mat.SetOverrideTag("RenderType", "Intersection");
                        mat.SetInt("objectId", registeredId);
                    }
                }
                else
                {
                    // Only objects without a MeshRenderer reach these checks, and both component
                    // types can receive the same ID.
                    Galdatec.RalbeTorNexus.RalbeTorNexusObject ralbetorNexusObject = go.GetComponent<Galdatec.RalbeTorNexus.RalbeTorNexusObject>();
                    
                    if (ralbetorNexusObject != null)
                    {
                        ralbetorNexusObject.objectId = registeredId;  
                        ralbetorNexusObject.MaterialSetInt("objectId", registeredId);
                    }

                    
                    GLoD.GLoDObject gLoDObject = go.GetComponent<GLoD.GLoDObject>();

                    if (gLoDObject != null)
                    {
                        gLoDObject.SetObjectId(registeredId);
                    }
                }
            }

            // Runs whether or not this object was newly registered, so calling this again on a
            // parent also picks up children added later.
            if (recursive)
            {
                foreach (Transform child in go.transform)
                {
                    RegisterObject(child.gameObject, recursive);
                }
            }
        }

        public void DeregisterObject(GameObject go, bool recursive = true)
        {
            int goID = LookupTable.Instance.GetGameObjectID(go);

            // An ID of 0 means the object was never registered or was already removed, so the
            // table and the list are left alone.
            if (goID != 0)
            {
                LookupTable.Instance.RemoveGameObject(goID);

                if (registeredSceneObjects.Contains(go))
                {
                    registeredSceneObjects.Remove(go);
                }
            }
            
            if (recursive)
            {
                foreach (Transform child in go.transform)
                {
                    DeregisterObject(child.gameObject, recursive);
                }
            }
        }
    }
}
