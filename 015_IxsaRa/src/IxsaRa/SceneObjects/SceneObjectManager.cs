/*
 * Loads scene objects from the database as JSON and writes edits back. Awake subscribes to the
 * save, deep-save and delete events of NetworkObject. Every request uses db and a scene id, so
 * Init, or direct assignment of the public fields, must happen first. Each request targets the
 * sceneId of the nearest parent Scene when it is non-empty, and the default otherwise. Saves POST
 * new objects under their parent's uid or PUT existing ones by their own uid. The object then
 * adopts the returned uid, and a deep save replaces its children with those in the response.
 */
using TelneMex;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using IxsaRa.Database;
using Newtonsoft.Json;

namespace IxsaRa.SceneObjects
{

    /// <summary>
    /// Marks a subtree as an embedded scene, whose sceneId GetSceneIdForObject uses for objects
    /// beneath it.
    /// </summary>
    public class Scene : NetworkLocalTransformObject
    {
        public NetworkProperty<string> sceneId;

        protected override void Awake()
        {
            base.Awake();
            sceneId = new NetworkProperty<string>(_v => { });
            AddProperty("sceneId", sceneId);
        }
    }

    public class SceneObjectManager : Singleton<SceneObjectManager>
    {

        public Database.Database db;
        public string sceneId;


        protected override void Awake()
        {
            base.Awake();
            // A shallow save passes depth 1 and a deep save depth 0. Depth 0 also makes SaveObject
            // rebuild the children from the response.
            NetworkObject.saveObjectEvent.AddListener((obj) => 
            { 
                SaveObject(obj, 1);
            });
            NetworkObject.saveObjectDeepEvent.AddListener((obj) => 
            { 
                SaveObject(obj, 0);
            });
            NetworkObject.deleteObjectEvent.AddListener((obj) => 
            { 
                DeleteObject(obj);
            });
        }

        public void Init(string sceneId)
        {
            // Looks the component up on the scene object named Database.
            db = GameObject.Find("Database").GetComponent<Database.Database>();
            if (db == null)
            {
                Debug.LogError("Database not found!");
                return;
            }

            this.sceneId = sceneId;
        }

        // expects a path relative to the scene root, e.g. /menu1
        public async Task Load(string path)
        {
            // A null or empty path returns a completed task without contacting the database.
            if (string.IsNullOrEmpty(path)) return;
            // For example, scene id s1 and path menu1 give /scenes/s1/menu1.
            var result = await db.Get("/scenes/" + sceneId + "/" + path);
            // Failures of the request itself lie outside this try and reach the awaiting caller;
            // only instantiation errors are logged here.
            try
            {
                Debug.Log("Instantiate SceneObjects: " + result);
                InstantiateFromJson(result, this.gameObject);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Expects a top-level JSON array of objects and creates them under parent. A parse failure
        /// is logged, and nothing is created.
        /// </summary>
        public void InstantiateFromJson(string jsonString, GameObject parent)
        {
            List<JObject> json;
            try
            {
                json = JsonConvert.DeserializeObject<List<JObject>>(jsonString);
            }
            catch (Exception exc)
            {
                Debug.LogError("Exception trying to parse JSON: " + exc);
                Debug.LogWarning("Faulty JSON: " + jsonString);
                return;
            }

            List<PropertyObject> instantiatedObjects = new List<PropertyObject>();
            PropertyObject.InstantiateFromListJObject(json, parent, instantiatedObjects);
        }

        /// <summary>
        /// Expects an object whose children key holds an array, the shape a deep save response is
        /// read with; other root keys are ignored.
        /// </summary>
        public void InstantiateChildrenFromJson(string jsonString, GameObject parent)
        {
            // New method JSON has root properties and children nested inside "children" key
            try
            {
                // Parse the JSON
                JObject fullJson = JsonConvert.DeserializeObject<JObject>(jsonString);                

                // Extract the children
                JToken children = fullJson["children"];

                List<PropertyObject> instantiatedObjects = new List<PropertyObject>();

                if (children != null && children.Type == JTokenType.Array)
                {
                    PropertyObject.InstantiateFromJArray(children as JArray, parent, instantiatedObjects);
                } else
                {
                    Debug.LogError("The 'children' property is missing or not an array.");
                }

            }
            catch (Exception exc)
            {
                Debug.LogError("Exception trying to parse JSON: " + exc);
            }
        }

        /// <summary>
        /// GetComponentInParent also checks obj itself. An empty id on the nearest Scene falls back
        /// to the default without searching further up.
        /// </summary>
        protected string GetSceneIdForObject(PropertyObject obj)
        {
            // Try to find an "embedded" scene
            Scene scene = obj.transform.GetComponentInParent<Scene>();
            if (scene != null)
            {
                string sceneId = scene.sceneId.Get();
                Debug.Log("Found embed Scene: " + sceneId);
                if (!string.IsNullOrEmpty(sceneId))
                {
                    return sceneId;
                }
            }

            Debug.Log("Not embedded in a scene: " + obj.name);
            return this.sceneId;
        }

        public void DeleteObject(PropertyObject obj)
        {
            // An object with no uid returns here, with no request and no local destroy.
            if (string.IsNullOrEmpty(obj.uid.Get())) return;

            string sceneId = GetSceneIdForObject(obj);

            // The GameObject is destroyed only after the server confirms; on error it stays in the
            // scene.
            db.AccessDelete("/scenes/" + sceneId + "/obj/delete/" + obj.uid.Get() + "/", delegate (string response, string err)
            {
                if (err != null) Debug.LogError("Could not save to DB: " + err);
                else
                {
                    Debug.Log("Object deleted: " + obj.uid.Get());
                    Destroy(obj.gameObject);
                }
            });
        }

        /// <summary>
        /// depth goes into ToJsonString; 0 marks a deep save whose response replaces the children.
        /// </summary>
        public void SaveObject(PropertyObject obj, int depth)
        {
            if (obj == null)
            {
                Debug.LogError("SaveObject(null)");
                return;
            }

            string sceneId = GetSceneIdForObject(obj);

            PropertyObject parent = obj.GetParent<PropertyObject>();
            string parentUid = null;
            // A missing parent uid only stops new objects, since existing ones are updated by
            // their own uid.
            if (parent == null || parent.uid == null)
            {
                Debug.LogWarning("No parent, or parent has no uid, when saving object " + obj.name);
            } else
            {
                parentUid = parent?.uid.Get();
            }


            // DEBUG
            string json = obj.ToJsonString(depth, parentUid);
            Debug.LogWarning("SaveObject +" + depth + " - " + obj.gameObject.name + " #" + obj.uid.Get() + "\n" + json);

            // Runs when the request completes. A response without an id is treated as a failure;
            // otherwise its uid replaces the local one when it differs.
            Action<string, string> responseHandler = (response, err) =>
            {
                if (err != null) Debug.LogError("Could not save to DB: " + err);
                else
                {
                    SaveResponse r = JsonUtility.FromJson<SaveResponse>(response);
                    if (string.IsNullOrEmpty(r.id))
                    {
                        Debug.LogError("Could not save object, no ID returned");
                        return;
                    }

                    // update UID if needed
                    obj.uid.SetIfChanged(r.uid);

                    Debug.Log("SAVED " + obj.uid.Get());

                    // Old children are destroyed before the new ones are instantiated. Unity
                    // defers Destroy to the end of the frame, so both sets exist until then.
                    if (depth == 0)
                    {
                        ClearChildren(obj.gameObject);
                        InstantiateChildrenFromJson(response, obj.gameObject);
                        Debug.Log("SAVED deeply, re-instantiated " + response);
                    }

                }
            };

            // post or put?
            if (string.IsNullOrEmpty(obj.uid.Get()))
            {
                // New objects are created under their parent, e.g. POST /scenes/s1/obj/create/p7/
                // for parent uid p7.
                if (string.IsNullOrEmpty(parentUid))
                {
                    Debug.LogError("Trying to save new object, but no parent. NYI?");
                    return;
                }

                db.AccessPost("/scenes/" + sceneId + "/obj/create/" + parentUid + "/", json, responseHandler);
            }
            else
            {
                Debug.Log("Save existing obj " + db + ", "  + sceneId + " " + obj.uid.Get());
                db.AccessPut("/scenes/" + sceneId + "/obj/update/" + obj.uid.Get() + "/", json, responseHandler);
            }

        }


        public void Clear()
        {
            ClearChildren(this.gameObject);
        }

        private void ClearChildren(GameObject obj)
        {

            // Collects the children into a list first and destroys them afterwards, not during the
            // transform enumeration.
            List<GameObject> children = new List<GameObject>();
            foreach (Transform child in obj.transform)
            {
                children.Add(child.gameObject);
            }

            children.ForEach(child => Destroy(child));
        }

        // DTO for the save response
        [System.Serializable]
        class SaveResponse
        {
            /// <summary>
            /// A non-empty id marks success; uid is the value the object adopts.
            /// </summary>
            public string id;
            public string uid;
        }
    }

}
