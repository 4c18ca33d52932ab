/*
 * Collects network behaviours from this object and its descendants and registers each with this
 * object, then saves and restores the first transform behaviour's local position, rotation and
 * scale as JSON. The search goes depth-first and does not enter any child that has its own
 * NetworkObject, so nested network objects keep their own behaviours. Awake fills both lists
 * before base.Awake runs, and the JSON methods read the transform list it builds.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace TelneMex
{

    public class NetworkBehaviourCollection : NetworkObjectWithSlot
    {
        protected List<INetworkBehaviour> behaviours;
        protected List<INetworkTransformBehaviour> transformBehaviours;

        protected override void Awake()
        {

            // Inactive children are included, so disabled behaviours are registered as well.
            behaviours = this.GetComponentsInChildrenUntil<INetworkBehaviour, NetworkObject>(transform, true);

            foreach (var i in behaviours)
            {
                i.Register(this);
            }

            transformBehaviours = this.GetComponentsInChildrenUntil<INetworkTransformBehaviour, NetworkObject>(transform, true);

            // Ids follow the order in which behaviours are found: a node's components come before
            // its children's, so the first one found gets 0, the next 1, and so on.
            uint id = 0;

            foreach (var i in transformBehaviours)
            {
                i.Register(this, id++);
            }

            base.Awake();
        }

        /// <summary>
        /// The base name is used when it is set; otherwise the object's own network name is
        /// returned.
        /// </summary>
        internal override string GetTypeName()
        {
            if (networkBaseName != null)
            {
                return networkBaseName;
            }

            return networkName;
        }

        protected List<T> GetComponentsInChildrenUntil<T, U>(Transform parent, bool includeInactive = false) where U : Component
        {
            List<T> results = new List<T>();

            this.CollectComponents<T, U>(parent, results, includeInactive);

            return results;
        }


        private void CollectComponents<T, U>(Transform parent, List<T> results, bool includeInactive) where U : Component
        {
            if (parent == null) return;

            // When inactive objects are excluded, an inactive node skips its whole subtree, not
            // just its own components.
            if (!includeInactive && !parent.gameObject.activeInHierarchy) return;

            var comps = parent.GetComponents<T>();

            foreach (var component in comps)
            {
                results.Add(component);
            }

            // Only children are checked for a U component, so the starting transform's own
            // components are always collected even though it is a NetworkObject.
            foreach (Transform child in parent)
            {
                var otherCompopnent = child.GetComponent<U>();

                if (otherCompopnent == null)
                {
                    CollectComponents<T, U>(child, results, includeInactive);
                }
            }
        }

        protected override void ToJSONExtra(JObject config)
        {
            // Only the first transform behaviour is written; any others are not saved.
            if (transformBehaviours.Count > 0 && transformBehaviours[0] != null)
            {
                var transf = transformBehaviours[0].GetTransform();

                if (transf != null)
                {
                    config["position"] = JToken.FromObject(transf.localPosition, JsonSerializationSettings.jsonSerializer);
                    config["rotation"] = JToken.FromObject(transf.localEulerAngles, JsonSerializationSettings.jsonSerializer);
                    config["scale"] = JToken.FromObject(transf.localScale, JsonSerializationSettings.jsonSerializer);
                }
            }
        }

        protected override void FromJSONExtra(JObject config)
        {
            if (transformBehaviours.Count > 0 && transformBehaviours[0] != null)
            {
                var transf = transformBehaviours[0].GetTransform();

                if (transf != null)
                {
                    // Each key is optional, and a missing key leaves that local value as it is.
                    if (config["position"] != null)
                    {
                        transf.localPosition = config["position"].ToObject<Vector3>();
                    }

                    if (config["rotation"] != null)
                    {
                        // Rotation is stored as Euler angles, so it is turned back into a
                        // quaternion here.
                        transf.localRotation = Quaternion.Euler(config["rotation"].ToObject<Vector3>());
                    }


                    if (config["scale"] != null)
                    {
                        transf.localScale = config["scale"].ToObject<Vector3>();
                    }
                }
            }
        }
    }

}
