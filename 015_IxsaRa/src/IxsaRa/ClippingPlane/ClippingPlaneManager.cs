/*
 * A singleton that builds a ClippingPlane for each description in the active scene's
 * clipping-plane settings and destroys them all on Clear. For each description it instantiates the
 * "ClippingPlane" resource under its own transform and merges the object names of the listed
 * subgroups with the explicit object list. The merged names go to ClippingPlane.Init.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IxsaRa.PVS;
using IxsaRa.Core;

namespace IxsaRa.ClippingPlane
{
    public class ClippingPlaneManager : MonoBehaviour
    {
        public static ClippingPlaneManager instance { get; private set; }

        List<ClippingPlane> clippingPlanes = new List<ClippingPlane>();


        void Awake() {
            if (instance != null && instance != this) {
                Destroy(this);
            }
            else {
                instance = this;
            }
        }

        void Update() {

        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, but the list is emptied at once.
        /// </summary>
        public void Clear() {
            foreach(ClippingPlane _clippingPlane in clippingPlanes){
                Destroy(_clippingPlane.gameObject);
            }
            clippingPlanes.Clear();
        }

        public void Init() {
            ClippingPlaneSettings settings = SceneManager.instance.GetActiveSceneDescription().clippingPlaneSettings;
            
            // If settings or its object list is null, no planes are created.
            if(settings != null && settings.clippingPlaneObjects != null) {
                foreach(ClippingPlaneDescription desc in settings.clippingPlaneObjects) {
                    ClippingPlane clippingPlane = Instantiate(Resources.Load("ClippingPlane", typeof(ClippingPlane)), this.transform) as ClippingPlane;

                    List<string> _objectList = new List<string>();

                    foreach (string _subgroup in desc.objectGroupList) {
                        // An unknown subgroup contributes nothing because of the ?? fallback. With
                        // subgroups {w,x} and {x,y} and an object list {y,z}, the result is
                        // {w,x,y,z}, each name once.
                        _objectList = _objectList.Concat(SubgroupManager.instance.GetSubgroupObject(_subgroup)?.GetObjectNameList() ?? Enumerable.Empty<string>()).Distinct().ToList();
                    }

                    _objectList = _objectList.Concat(desc.objectList).Distinct().ToList();

                    clippingPlane.Init(desc.name, desc.parent, desc.planeVisualizationFlag, desc.planeColor, desc.position, desc.rotation, desc.dimensions, _objectList,
                        desc.borderAreaVisualizationFlag, desc.borderAreaRange, desc.borderAreaFalloffFactor);


                    clippingPlanes.Add(clippingPlane);
                }
            }
        }
    }
}
