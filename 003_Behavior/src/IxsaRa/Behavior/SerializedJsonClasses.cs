/*
 * Defines the JSON shape that the exporter writes and the importer reads with JsonUtility. That is
 * why every type is marked Serializable and exposes public fields. A BehaviorDescriptions holds
 * behaviors, and each behavior holds its objects plus one list per supported component type.
 * Objects and components refer to each other only through GameObject instance IDs. Each component
 * entry carries its owner's ID in objectID, and reference fields hold the IDs of target objects.
 * The static Serialize methods copy a live component's settings and turn its object references
 * into IDs; the caller sets the owner IDs.
 */
using System.Collections.Generic;
using UnityEngine;
using Mechanics;

namespace IxsaRa.Behavior
{
    [System.Serializable]
    public class BehaviorDescriptions
    {
        /// <summary>
        /// Lists are created up front so code can add to them without null checks.
        /// </summary>
        public List<SerializedBehaviors> behaviors = new List<SerializedBehaviors>();
    }

    [System.Serializable]
    public class SerializedBehaviors
    {
        /// <summary>
        /// Read by the importer to name the holder object.
        /// </summary>
        public string name;
        public List<SerializedGameObject> objs = new List<SerializedGameObject>();
        public List<SerializedJointControl> jointControls = new List<SerializedJointControl>();
        public List<SerializedAlignRotationToTarget> alignRotationToTargets = new List<SerializedAlignRotationToTarget>();
        public List<SerializedKeepRotationRelativeToTarget> keepRotationRelativeToTargets = new List<SerializedKeepRotationRelativeToTarget>();
        public List<SerializedGenericArmIK> genericArmIKs = new List<SerializedGenericArmIK>();
        public List<SerializedTransformControl> transformControls = new List<SerializedTransformControl>();
        public List<SerializedTransformAnimator> transformAnimators = new List<SerializedTransformAnimator>();
    }

    [System.Serializable]
    public class SerializedGameObject
    {
        /// <summary>
        /// Instance ID of the exported object; parentIDs and component entries point to this key.
        /// </summary>
        public int objectID;
        public string name;
        /// <summary>
        /// Empty unless the exporter found a Fixture; the importer adds a named Fixture when it is
        /// set.
        /// </summary>
        public string fixtureName;
        public SerializedTransform transform;
    }

    [System.Serializable]
    public class SerializedTransform
    {
        /// <summary>
        /// Stays 0 when the transform has no parent; the importer reparents only when it finds this
        /// ID among the imported objects.
        /// </summary>
        public int parentID;
        /// <summary>
        /// Local values, so the importer can rebuild the pose relative to the restored parent.
        /// </summary>
        public Vector3 localPos;
        public Quaternion localRot;
        public Vector3 localScale;

        /// <summary>
        /// Create Serialized Transform Object
        /// </summary>
        public static SerializedTransform Serialize(Transform t)
        {
            SerializedTransform st = new SerializedTransform();
            if (t.parent != null)
            {
                st.parentID = t.parent.gameObject.GetInstanceID();
            }
            st.localPos = t.localPosition;
            st.localRot = t.localRotation;
            st.localScale = t.localScale;

            return st;
        }
    }

    /// <summary>
    /// This base class is [Serializable], so JsonUtility writes the inherited objectID.
    /// </summary>
    [System.Serializable]
    public abstract class SerizalizedComponent
    {
        public int objectID;
    }

    [System.Serializable]
    public class SerializedJointControl : SerizalizedComponent
    {
        
        public Vector3 axis;
        public float minAngle;
        public float maxAngle;

        public static SerializedJointControl Serialize(JointControl j)
        {
            SerializedJointControl sj = new SerializedJointControl();
            sj.axis = j.GetAxis();
            sj.minAngle = j.GetMinAngle();
            sj.maxAngle = j.GetMaxAngle();
            return sj;
        }
    }

    [System.Serializable]
    public class SerializedAlignRotationToTarget : SerizalizedComponent
    {
        public int alignmentGoID;
        public int offsetGoID;
        public int localGoID;
        public Vector3 localRotationAxis;

        public static SerializedAlignRotationToTarget Serialize(AlignRotationToTarget a)
        {
            SerializedAlignRotationToTarget sa = new SerializedAlignRotationToTarget();
            // Every reference is stored as an instance ID; the importer leaves a reference unset
            // when that ID is not among the exported objects.
            sa.alignmentGoID = a.GetAlignmentTarget().GetInstanceID();
            sa.offsetGoID = a.GetOffset().GetInstanceID();
            sa.localGoID = a.GetLocal().GetInstanceID();
            sa.localRotationAxis = a.GetLocaRotationAxis();

            return sa;
        }
    }

    [System.Serializable]
    public class SerializedKeepRotationRelativeToTarget : SerizalizedComponent
    {
        public int relativeTargetGoID;

        public static SerializedKeepRotationRelativeToTarget Serialize(KeepRotationRelativeToTarget k)
        {
            SerializedKeepRotationRelativeToTarget sk = new SerializedKeepRotationRelativeToTarget();
            sk.relativeTargetGoID = k.GetRelativeTarget().GetInstanceID();
            return sk;
        }
    }

    [System.Serializable]
    public class SerializedGenericArmIK : SerizalizedComponent
    {
        public int ikTargetID;
        public Vector3 ikTargetOffset;
        public bool firstJointHorizontal;
        /// <summary>
        /// Keeps the order of GetJointObjs, which the importer preserves.
        /// </summary>
        public List<int> jointGoIDs;
        public Vector3 forwardVec;

        public static SerializedGenericArmIK Serialize(GenericArmIK a)
        {
            SerializedGenericArmIK sg = new SerializedGenericArmIK();
            sg.ikTargetID = a.GetIKTarget().GetInstanceID();
            sg.ikTargetOffset = a.GetIKTargetOffset();
            sg.firstJointHorizontal = a.GetFirstJointHorizontal();
            
            List<int> jointIDs = new List<int>();
            foreach(GameObject j in a.GetJointObjs())
            {
                jointIDs.Add(j.GetInstanceID());
            }

            sg.jointGoIDs = jointIDs;
            sg.forwardVec = a.GetForwardVector();

            return sg;
        }

    }

    [System.Serializable]
    public class SerializedTransformControl : SerizalizedComponent
    {
        public Vector3 axis;
        public float minLimit;
        public float maxLimit;
        public string transformType;

        public static SerializedTransformControl Serialize(TransformControl t)
        {
            SerializedTransformControl st = new SerializedTransformControl();
            st.axis = t.GetAxis();
            st.minLimit = t.GetMinLimit();
            st.maxLimit = t.GetMaxLimit();
            // Type.ToString gives the full type name including namespace; the importer matches it
            // by substring to choose which control to add.
            st.transformType = t.GetType().ToString();
            return st;
        }
    }

    [System.Serializable]
    public class SerializedTransformAnimator : SerizalizedComponent
    {
        public int transformControlID;
        public float speed;
        public float rampDistance;
        public bool normalized;

        public static SerializedTransformAnimator Serialize(TransformAnimator a)
        {
            SerializedTransformAnimator sa = new SerializedTransformAnimator();
            // Stores the ID of the control's GameObject, the key the importer looks it up by.
            sa.transformControlID = a.GetTransformControl().gameObject.GetInstanceID();
            sa.speed = a.GetSpeed();
            sa.rampDistance = a.GetRampDistance();
            sa.normalized = a.GetNormalized();

            return sa;
        }
    }
}
