/*
 * Mirrors a whole transform hierarchy over the network by flattening it into an indexed joint
 * list. The inherited transform-list base reads and writes that list one index at a time. Awake
 * walks the hierarchy once, and every getter and setter maps an index straight to that joint.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.People
{
    public class NetworkSkeleton : TelneMex.NetworkTransformListObject
    {
        List<Transform> joints;

        protected override void Awake()
        {
            // The list is filled and its size passed to AddTransforms before base.Awake runs.
            joints = new List<Transform>();
            AddJointsToList(joints, gameObject);
            AddTransforms(joints.Count);
            Debug.Log("NetworkSkeleton: registered " + joints.Count.ToString() + " joints.");
            base.Awake();
        }

        /// <summary>
        /// Recursively adds joints to a list, so the joints can be sent over the network. The joints are added depth-first, starting with the given joint.
        /// </summary>
        private void AddJointsToList(List<Transform> jointPoses, GameObject joint)
        {
            // Depth-first order fixes each index, for example root 0, its first child 1, and that
            // child's first child 2.
            jointPoses.Add(joint.transform);
            foreach (Transform child in joint.transform)
            {
                AddJointsToList(jointPoses, child.gameObject);
            }
        }

        public override Vector3 GetPosition(uint i)
        {
            // Position and rotation are world space, while scale is local; an index outside 0 to
            // Count-1 throws.
            return joints[(int)i].position;
        }

        public override Quaternion GetRotation(uint i)
        {
            return joints[(int)i].rotation;
        }

        public override Vector3 GetScale(uint i)
        {
            return joints[(int)i].localScale;
        }

        public override void SetPosition(Vector3 pos, uint i) { joints[(int)i].position = pos; }

        public override void SetRotation(Quaternion rot, uint i) { joints[(int)i].rotation = rot; }

        public override void SetScale(Vector3 scale, uint i) { joints[(int)i].localScale = scale; }
    }
}
