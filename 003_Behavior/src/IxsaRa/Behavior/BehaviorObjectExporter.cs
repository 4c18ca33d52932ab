/*
 * Exports the active hierarchy under one object as JSON for the importer, run from the editor
 * context menu. ExportToFile builds the text through ExportObjTree and overwrites the file at
 * exportPath. ExportObjTree walks the active descendants and skips those under an ignored tag. For
 * each remaining object it records the name, instance ID and transform, plus one entry per
 * supported behavior component, each tagged with the owner's instance ID. Those instance IDs are
 * the only links between objects and components in the output, and the importer resolves them
 * again.
 */
using System.IO;
using UnityEngine;
using Mechanics;

namespace IxsaRa.Behavior
{
    [ExecuteInEditMode]
    public class BehaviorObjectExporter : MonoBehaviour
    {
        /// <summary>
        /// When set, an object's Fixture name is stored so the importer can recreate the Fixture.
        /// </summary>
        [SerializeField] private bool addFixtures = true;
        [SerializeField] private string exportPath = "Assets/testJson.json";
        [SerializeField] private GameObject objectToExport;
        [SerializeField] private string ignoreTag;
        [SerializeField] private bool readableJsonFile = false;

        [ContextMenu("ExportToFile")]
        void ExportToFile()
        {
            if (string.IsNullOrWhiteSpace(exportPath))
            {
                return;
            }

            string json = ExportObjTree(objectToExport);
            // FileMode.Create replaces any existing file at the path.
            using (FileStream fs = new FileStream(exportPath, FileMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.Write(json);
                }
            }
            Debug.Log("file written to " + exportPath);
        }

        private string ExportObjTree(GameObject obj)
        {
            // Passing false leaves out inactive objects; the array also contains obj itself.
            Transform[] subTransforms = obj.GetComponentsInChildren<Transform>(false);

            // All objects go into a single SerializedBehaviors whose name stays unset, so the
            // importer names its holder new_behavior_object.
            SerializedBehaviors sb = new SerializedBehaviors();

            for (int i = 0; i < subTransforms.Length; i++)
            {
                GameObject subObj = subTransforms[i].gameObject;
                if (CheckExportAllowed(subObj))
                {
                    sb.objs.Add(GetSerializedGameObject(subObj));

                    if (subObj.GetComponent<JointControl>() != null)
                    {
                        // Serialize fills only the component settings; the owner ID is added here,
                        // and the same pattern repeats for each component type below.
                        SerializedJointControl s = SerializedJointControl.Serialize(subObj.GetComponent<JointControl>());
                        s.objectID = subObj.GetInstanceID();
                        sb.jointControls.Add(s);
                    }

                    if (subObj.GetComponent<AlignRotationToTarget>() != null)
                    {
                        SerializedAlignRotationToTarget ss = SerializedAlignRotationToTarget.Serialize(subObj.GetComponent<AlignRotationToTarget>());
                        ss.objectID = subObj.GetInstanceID();
                        sb.alignRotationToTargets.Add(ss);
                    }

                    if (subObj.GetComponent<KeepRotationRelativeToTarget>() != null)
                    {
                        SerializedKeepRotationRelativeToTarget ss = SerializedKeepRotationRelativeToTarget.Serialize(subObj.GetComponent<KeepRotationRelativeToTarget>());
                        ss.objectID = subObj.GetInstanceID();
                        sb.keepRotationRelativeToTargets.Add(ss);
                    }

                    if(subObj.GetComponent<GenericArmIK>() != null)
                    {
                        SerializedGenericArmIK ss = SerializedGenericArmIK.Serialize(subObj.GetComponent<GenericArmIK>());
                        ss.objectID = subObj.GetInstanceID();
                        sb.genericArmIKs.Add(ss);
                    }

                    if(subObj.GetComponent<TransformControl>() != null)
                    {
                        SerializedTransformControl ss = SerializedTransformControl.Serialize(subObj.GetComponent<TransformControl>());
                        ss.objectID = subObj.GetInstanceID();
                        sb.transformControls.Add(ss);
                    }

                    if(subObj.GetComponent<TransformAnimator>() != null)
                    {
                        SerializedTransformAnimator ss = SerializedTransformAnimator.Serialize(subObj.GetComponent<TransformAnimator>());
                        ss.objectID = subObj.GetInstanceID();
                        sb.transformAnimators.Add(ss);
                    }
                  
                }
            }

            BehaviorDescriptions bd = new BehaviorDescriptions();
            bd.behaviors.Add(sb);

            // The second argument turns on indented output.
            return JsonUtility.ToJson(bd, readableJsonFile);
        }

        //Check if export of object is allowed
        private bool CheckExportAllowed(GameObject obj)
        {
            // With no tag configured nothing is filtered.
            if (string.IsNullOrWhiteSpace(ignoreTag))
            {
                return true;
            }
            if (obj.CompareTag(ignoreTag))
            {
                return false;
            }
            // The walk goes through every ancestor up to the scene root, not only up to
            // objectToExport, so a tagged ancestor above the exported root excludes the whole
            // export.
            Transform[] parentTransforms = obj.GetComponentsInParent<Transform>();
            foreach (Transform parent in parentTransforms)
            {
                if (parent.CompareTag(ignoreTag))
                {
                    return false;
                }
            }
            return true;
        }
        
        private SerializedGameObject GetSerializedGameObject(GameObject obj)
        {
            SerializedGameObject serializedObj = new SerializedGameObject();
            serializedObj.name = obj.name;
            // This ID is the key that parent links and component entries point back to.
            serializedObj.objectID = obj.GetInstanceID();
            if(addFixtures && obj.GetComponent<TelneMex.Fixture>() != null)
            {
                serializedObj.fixtureName = obj.GetComponent<TelneMex.Fixture>().name;
            }
            serializedObj.transform = SerializedTransform.Serialize(obj.transform);
            return serializedObj;
        }
    }
}
