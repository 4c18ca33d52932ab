/*
 * Downloads a behavior description as JSON and rebuilds it as a GameObject tree with components.
 * Start registers the JSON handler on a private event and starts the download coroutine, which
 * passes the response text to GenerateSerizalizedBehaviorFromJson. For each described behavior it
 * creates a holder object, then creates and parents all objects, then adds components. Components
 * are wired by the instance IDs the exporter stored, looked up in objsWithID. Once a behavior is
 * complete, behaviorObjectLoaded is raised with its holder.
 */
using TelneMex;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mechanics;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace IxsaRa.Behavior
{
    public class BehaviorObjectImporter : MonoBehaviour
    {
        [SerializeField] private string jsonUrl = "";
        [SerializeField] private GameObject defaultRootObject;
        [SerializeField] private bool generateFixtures;

        /// <summary>
        /// Maps exported instance IDs to the newly created objects of the behavior being built;
        /// replaced for each behavior, so references never resolve across behaviors.
        /// </summary>
        private Dictionary<int, GameObject> objsWithID = new Dictionary<int, GameObject>();
        private UnityEvent<string> behaviorJsonReceived = new UnityEvent<string>();
        public UnityEvent<GameObject> behaviorObjectLoaded = new UnityEvent<GameObject>();
        // Start is called before the first frame update
        void Start()
        {
            // The listener has to be registered before the download starts, because the coroutine
            // reports its result only through this event.
            behaviorJsonReceived.AddListener(GenerateSerizalizedBehaviorFromJson);
            ImportFromUrl();
        }

        public void SetDefaultRootObject(GameObject obj)
        {
            defaultRootObject = obj;
        }

        public void SetJsonUrl(string newUrl)
        {
            jsonUrl = newUrl;
        }

        /// <summary>
        /// Load Json from url and instantiate GameObject
        /// </summary>
        public void ImportFromUrl(string url = "")
        {
            // An empty or whitespace argument falls back to the configured jsonUrl; if that is
            // empty too, StartLoading does nothing.
            if (string.IsNullOrWhiteSpace(url))
            {
                url = jsonUrl;
            }
            StartLoading(url);
        }

        private void StartLoading(string url)
        {
            if (!string.IsNullOrWhiteSpace(url)) { StartCoroutine(RequestNewBehaviorJson(url)); }
        }

        IEnumerator RequestNewBehaviorJson(string url)
        {
            using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
            {
                // Yields until the request finishes; the using block disposes the request when it
                // ends, including on yield break.
                yield return webRequest.SendWebRequest();

                // Network and HTTP errors are logged and nothing is built.
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log(url + " " + webRequest.error);
                    yield break;
                }
                behaviorJsonReceived.Invoke(webRequest.downloadHandler.text);
            }
        }

        /// <summary>
        /// generate gameobjects with components from json string
        /// </summary>
        public void GenerateSerizalizedBehaviorFromJson(string json)
        {

            BehaviorDescriptions bds = JsonUtility.FromJson<BehaviorDescriptions>(json);
            foreach(SerializedBehaviors sb in bds.behaviors)
            {
                // The holder is the root handed to listeners; its name comes from the description,
                // else new_behavior_object.
                GameObject behaviorHolder = new GameObject();
                behaviorHolder.name = string.IsNullOrWhiteSpace(sb.name)? "new_behavior_object" : sb.name;
                if(defaultRootObject != null)
                {
                    behaviorHolder.transform.parent = defaultRootObject.transform;
                }

                // Objects are created before components, because every component looks up its
                // owner and targets in objsWithID.
                objsWithID = new Dictionary<int, GameObject>();
                GenerateGameObjects(sb, behaviorHolder);
                GenerateComponents(sb);

                behaviorObjectLoaded.Invoke(behaviorHolder);
            }   
        }

        private void GenerateGameObjects(SerializedBehaviors sb, GameObject parent = null)
        {

            foreach (SerializedGameObject sObj in sb.objs)
            {
                GameObject serObj = new GameObject();
                serObj.name = sObj.name;

                if(parent != null)
                {
                    // Every object starts under the holder; GenerateTransform later moves it under
                    // its exported parent if that parent is part of the import.
                    serObj.transform.parent = parent.transform;
                }else if(defaultRootObject != null)
                {
                    serObj.transform.parent = defaultRootObject.transform;
                }

                // A stored fixture name wins; otherwise generateFixtures adds an unnamed Fixture
                // to every object.
                if (!string.IsNullOrWhiteSpace(sObj.fixtureName))
                {
                    serObj.AddComponent<Fixture>().name = sObj.fixtureName;
                }else if (generateFixtures)
                {
                    serObj.AddComponent<Fixture>();
                }


                // Dictionary.Add throws on a repeated key, so each objectID has to be unique
                // within one behavior.
                objsWithID.Add(sObj.objectID, serObj);
            }

            // Parenting runs as a second pass so a child listed before its parent still finds it.
            // Example: object 10 with parent 5 (not exported) and object 20 with parent 10: 20
            // goes under 10, while 10 stays under the holder.
            foreach (SerializedGameObject sObj in sb.objs)
            {
                GenerateTransform(sObj.transform, objsWithID[sObj.objectID]);
            }
        }

        /// <summary>
        /// Each generator skips entries whose owner ID is not among the imported objects.
        /// TransformControls are added before TransformAnimators, which find them with
        /// GetComponent.
        /// </summary>
        private void GenerateComponents(SerializedBehaviors sb)
        {
            foreach (SerializedJointControl s in sb.jointControls)
            {
                GenerateJointControlComponenet(s);
            }

            foreach (SerializedAlignRotationToTarget s in sb.alignRotationToTargets)
            {
                GenerateAlignRotationToTargetComponent(s);
            }

            foreach (SerializedKeepRotationRelativeToTarget s in sb.keepRotationRelativeToTargets)
            {
                GenerateKeepRotationRelativeToTargetComponent(s);
            }

            foreach(SerializedGenericArmIK s in sb.genericArmIKs)
            {
                GenerateGenericArmIKComponent(s);
            }

            foreach(SerializedTransformControl t in sb.transformControls)
            {
                GenerateTransformControlComponent(t);
            }

            foreach(SerializedTransformAnimator t in sb.transformAnimators)
            {
                GenerateTransformAnimatorComponent(t);
            }
        }
        #region generated behaviors

        /// <summary>
        /// returns the count of behaviors in this gameObject and its childrean.
        /// For unittests.
        /// </summary>
        public int GetComponentCount(GameObject obj)
        {
            // Counts components on obj and its active descendants only, since
            // GetComponentsInChildren is called without includeInactive.
            int compsFound = 0;

            compsFound += obj.GetComponentsInChildren<JointControl>().Length;
            compsFound += obj.GetComponentsInChildren<AlignRotationToTarget>().Length;
            compsFound += obj.GetComponentsInChildren<KeepRotationRelativeToTarget>().Length;
            compsFound += obj.GetComponentsInChildren<GenericArmIK>().Length;
            compsFound += obj.GetComponentsInChildren<TransformControl>().Length;
            compsFound += obj.GetComponentsInChildren<TransformAnimator>().Length;

            return compsFound;
        }
        #endregion

        /// <summary>
        /// Apply serialized Transform to obj
        /// </summary>
        private void GenerateTransform(SerializedTransform s, GameObject obj)
        {
            int parentID = s.parentID;
            if (objsWithID.ContainsKey(parentID))
            {
                GameObject parent = objsWithID[parentID];
                // False means no world-preserving adjustment is made; the stored local values are
                // applied right after.
                obj.transform.SetParent(parent.transform, false);
                
            }

            obj.transform.localPosition = s.localPos;
            obj.transform.localRotation = s.localRot;
            obj.transform.localScale = s.localScale;
        }

        private void GenerateJointControlComponenet(SerializedJointControl sj)
        {
            if (objsWithID.ContainsKey(sj.objectID))
            {
                JointControl jc = objsWithID[sj.objectID].AddComponent<JointControl>();
                jc.SetAxis(sj.axis);
                jc.SetMinAngle(sj.minAngle);
                jc.SetMaxAngle(sj.maxAngle);
            }
        }

        private void GenerateAlignRotationToTargetComponent(SerializedAlignRotationToTarget sa)
        {
            if (objsWithID.ContainsKey(sa.objectID))
            {
                AlignRotationToTarget align = objsWithID[sa.objectID].AddComponent<AlignRotationToTarget>();
                // A referenced object outside the import stays unassigned; AlignRotationToTarget
                // then uses its own object as the offset, or stays idle without a target.
                if (objsWithID.ContainsKey(sa.alignmentGoID))
                {
                    align.SetAlignmentTarget(objsWithID[sa.alignmentGoID]);
                }
                if (objsWithID.ContainsKey(sa.offsetGoID))
                {
                    align.SetOffset(objsWithID[sa.offsetGoID]);
                }
                if (objsWithID.ContainsKey(sa.localGoID))
                {
                    align.SetLocalGO(objsWithID[sa.localGoID]);
                }
                align.SetLocalAxis(sa.localRotationAxis);
            }
        }

        private void GenerateKeepRotationRelativeToTargetComponent(SerializedKeepRotationRelativeToTarget sk)
        {
            if(objsWithID.ContainsKey(sk.objectID))
            {
                KeepRotationRelativeToTarget krr = objsWithID[sk.objectID].AddComponent<KeepRotationRelativeToTarget>();
                if (objsWithID.ContainsKey(sk.relativeTargetGoID))
                {
                    krr.SetRelativeTarget(objsWithID[sk.relativeTargetGoID]);
                }
            }
        }

        private void GenerateGenericArmIKComponent(SerializedGenericArmIK sa)
        {
            if(objsWithID.ContainsKey(sa.objectID))
            {
                GenericArmIK gk = objsWithID[sa.objectID].AddComponent<GenericArmIK>();
                gk.SetIKTargetOffset(sa.ikTargetOffset);

                if (objsWithID.ContainsKey(sa.ikTargetID))
                {
                    gk.SetIKTarget(objsWithID[sa.ikTargetID]);
                }
                gk.SetFirstJointHorizontal(sa.firstJointHorizontal);
                
                // Joint IDs that do not resolve are dropped, so the list can be shorter than the
                // exported one while the rest keep their order.
                List<GameObject> jointObjs = new List<GameObject>();
                foreach(int goID in sa.jointGoIDs)
                {
                    if (objsWithID.ContainsKey(goID))
                    {
                        jointObjs.Add(objsWithID[goID]);
                    }
                }
                gk.SetJointObjs(jointObjs);
                gk.SetForwardVector(sa.forwardVec);
            }
        }

        private void GenerateTransformControlComponent(SerializedTransformControl st)
        {
            if (objsWithID.ContainsKey(st.objectID))
            {
                TransformControl tc;
                // transformType holds the exported type's full name, so it is matched by
                // substring; TranslationControl is tested first, then RotationControl, then
                // ScaleControl.
                if(st.transformType.Contains("TranslationControl"))
                {
                    tc = objsWithID[st.objectID].AddComponent<TranslationControl>();
                }else if(st.transformType.Contains("RotationControl"))
                {
                    tc = objsWithID[st.objectID].AddComponent<RotationControl>();
                }else if(st.transformType.Contains("ScaleControl"))
                {
                    tc = objsWithID[st.objectID].AddComponent<ScaleControl>();
                }
                else
                {
                    // Unknown types add no component at all.
                    return;
                }

                tc.SetAxis(st.axis);
                tc.SetLimits(st.minLimit, st.maxLimit);
            }
        }

        private void GenerateTransformAnimatorComponent(SerializedTransformAnimator sa)
        {
            if (objsWithID.ContainsKey(sa.objectID))
            {
                TransformAnimator ta = objsWithID[sa.objectID].AddComponent<TransformAnimator>();
                // Settings are applied before the control lookup, so the animator keeps its speed,
                // ramp and normalized flag even when no control is found.
                ta.SetSpeed(sa.speed);
                ta.SetRampDistance(sa.rampDistance);
                ta.SetNormalized(sa.normalized);
                if (objsWithID.ContainsKey(sa.transformControlID))
                {
                    // If the referenced object has no TransformControl, the animator is left
                    // without one; controls already exist at this point because GenerateComponents
                    // adds them earlier.
                    if(objsWithID[sa.transformControlID].GetComponent<TransformControl>() == null)
                    {
                        return;
                    }
                    ta.SetTransformControl(objsWithID[sa.transformControlID].GetComponent<TransformControl>());
                }
            }
        }
    }
}
