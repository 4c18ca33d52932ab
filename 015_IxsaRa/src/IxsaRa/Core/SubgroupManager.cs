/*
 * Singleton that groups loaded scene objects into named subgroups and switches their visibility as
 * a group. When the object loader reports all objects loaded, or the GLoD runtime reports loaded
 * objects, InitSubgroups reads the active scene description's subgroup settings. For each subgroup
 * it collects the objects whose names contain any of its prefixes. Visibility changes go to each
 * object's IObjectVisualizationManager and raise subgroupStateHasChangedEvent. Subgroups are keyed
 * by name, so Clear has to run before the same names are built again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Galdatec.RalbeTorNexus;
using UnityEngine.Events;
using IxsaRa.GLoD;

namespace IxsaRa.Core
{
    public class SubgroupManager : MonoBehaviour
    {
        public static SubgroupManager instance { get; private set; }

        public UnityEvent subgroupStateHasChangedEvent = new UnityEvent();

        private RalbeTorNexusObjectLoader nol;
        private GLoDRuntime glodRuntime;

        private Dictionary<string,SubgroupObject> subgroupDict = new Dictionary<string,SubgroupObject>();
        
        private void Awake()
        {
            // Singleton pattern
            if (instance != null && instance != this)
            {
                // Destroy(this) removes only this duplicate component, not its GameObject.
                Destroy(this);
                return;
            }
            instance = this;

            // Both loader managers must already have their instances set, since these are read
            // without checks.
            nol = NexusLoaderManager.instance.GetComponent<RalbeTorNexusObjectLoader>();
            glodRuntime = GLoDLoaderManager.instance.glodRuntime;
        }

        private void OnEnable() 
        {
            // Awake runs before OnEnable, so the loaders found there are in place for subscribing.
            if (nol != null)
            {
                nol.onAllLoaded.AddListener(RalbeTorNexusOnAllLoadedEvent);
            }

            if (glodRuntime != null)
            {
                glodRuntime.onLoaded.AddListener(OnGLodRuntimeRunningEvent);
            }
        }

        private void OnDisable() 
        {
            if (nol != null)
            {
                nol.onAllLoaded.RemoveListener(RalbeTorNexusOnAllLoadedEvent);
            }

            if (glodRuntime != null)
            {
                glodRuntime.onLoaded.RemoveListener(OnGLodRuntimeRunningEvent);
            }
        }

        public void Clear()
        {
            subgroupDict.Clear();
        }

        private void RalbeTorNexusOnAllLoadedEvent(List<GameObject> list)
        {
            InitSubgroups(list);
        }

        /// <summary>
        /// GLoD objects are reduced to their GameObjects so that both loaders share one path.
        /// </summary>
        private void OnGLodRuntimeRunningEvent(List<GLoDObject> list)
        {
            List<GameObject> loadedGOList = new List<GameObject>();

            foreach (GLoDObject go in list)
            {
                loadedGOList.Add(go.gameObject);
            }

            InitSubgroups(loadedGOList);
        }

        /// <summary>
        /// Objects matching several prefixes are added once per prefix, groups with no match are
        /// not stored, and Dictionary.Add throws if a subgroup name is already present.
        /// </summary>
        private void InitSubgroups(List<GameObject> objects)
        {
            SceneDescription sd = SceneManager.instance.GetActiveSceneDescription();

            if (sd.subgroupSettings != null && sd.subgroupSettings.subgroups != null)
            {
                foreach (var subgroup in sd.subgroupSettings.subgroups)
                {
                    List<GameObject> list = new List<GameObject>();

                    foreach (string prefix in subgroup.prefixes)
                    {
                        list.AddRange(FilterObjectsByPrefixName(prefix, objects));    
                    }

                    if (list.Count > 0)
                    {
                        subgroupDict.Add(subgroup.subgroupName, new SubgroupObject(subgroup.subgroupName, list));
                    }
                }
            }
        }

        private List<GameObject> FilterObjectsByPrefixName(string prefix, List<GameObject> objects)
        {
            List<GameObject> goList = new List<GameObject>();

            foreach (GameObject go in objects)
            {
                // Contains, not StartsWith: the prefix "Pipe" matches both "Pipe_01" and
                // "MainPipe".
                if (go.name.Contains(prefix))
                {
                    goList.Add(go);
                }
            }

            return goList;
        }

        /// <summary>
        /// Unknown names are ignored without raising the event; a known name raises it even when
        /// the visibility is unchanged.
        /// </summary>
        public void SetSubgroupVisibility(string subgroupName, IObjectVisualizationManager.Visibility visibility)
        {
            if (!subgroupDict.ContainsKey(subgroupName))
            {
                return;
            }

            SubgroupObject obj = subgroupDict[subgroupName];
            obj.visibility = visibility;

            foreach (var vis in obj.visManagerList)
            {
                vis.SetVisibility(visibility);
            }

            subgroupStateHasChangedEvent.Invoke();
        }

        /// <summary>
        /// Null means there is no such subgroup, not a visibility value.
        /// </summary>
        public IObjectVisualizationManager.Visibility? GetSubgroupVisibility(string subgroupName)
        {
            if (!subgroupDict.ContainsKey(subgroupName))
            {
                return null;
            }

            return subgroupDict[subgroupName].visibility;
        }

        public SubgroupObject GetSubgroupObject(string name)
        {
            if (subgroupDict.ContainsKey(name))
            {
                return subgroupDict[name];
            }

            return null;
        }

        /// <summary>
        /// Copies the values into a new list, in the dictionary's enumeration order.
        /// </summary>
        public List<SubgroupObject> GetSubgroupObjectList()
        {
            List<SubgroupObject> subgroupObjects = new List<SubgroupObject>();
            
            foreach (string key in subgroupDict.Keys)
            {
                subgroupObjects.Add(subgroupDict[key]);
            }

            return subgroupObjects;
        }

        /// <summary>
        /// Holds a subgroup's objects and the last visibility set through SetSubgroupVisibility.
        /// </summary>
        public class SubgroupObject
        {
            public string subgroupName;
            public List<GameObject> objectList = new List<GameObject>();
            public IObjectVisualizationManager.Visibility visibility;

            public List<IObjectVisualizationManager> visManagerList = new List<IObjectVisualizationManager>();

            public SubgroupObject(string subgroupName, List<GameObject> objectList)
            {
                this.subgroupName = subgroupName;
                this.objectList = objectList;

                // Managers are looked up once here; objects without one are left out and won't
                // follow later visibility changes.
                visManagerList = objectList
                    .Select(go => go.GetComponent<IObjectVisualizationManager>())
                    .Where(comp => comp != null)
                    .ToList();

                // Starts as Default regardless of the objects' actual state.
                visibility = IObjectVisualizationManager.Visibility.Default;
            }    

            public List<string> GetObjectNameList()
            {
                // Names in objectList order, duplicates included.
                return objectList.Select(go => go.name).ToList();
            }
        }
    }
}
