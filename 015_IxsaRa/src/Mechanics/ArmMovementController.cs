/*
 * Keeps a list of joint angles in sync over the network and applies it to the local joints. The
 * owner writes the list, either all at once through SetJointAngles or one joint at a time through
 * MoveJoint. The property's handler, ApplyJointAngles, pushes each list it receives onto the
 * JointControl components. ApplyAngles and GetCurrentAnglesArray work on the joints directly and
 * leave the network property untouched.
 */
using TelneMex;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mechanics
{ 
    public class ArmMovementController : NetworkObject
    {
        public List<JointControl> joints;

        //helper
        NetworkProperty<List<float>> jointAngles;

        protected override void Awake()
        {
            // ApplyJointAngles is handed to the property as the handler that writes received lists
            // onto the joints.
            jointAngles = new NetworkProperty<List<float>>(ApplyJointAngles);
            this.AddProperty("jointAngles", jointAngles);

            // The property is registered before base.Awake runs.
            base.Awake();
        }
        protected override void Start()
        {
            // Seeding waits for the network object's ready event.
            this.ready.AddListener(() => { InitJointList(); });

            base.Start();
        }

        void InitJointList()
        {
            // Only the owner seeds the shared list, using the angles the joints currently hold.
            if (IsOwnedByMe())
            {
                List<float> lJointAngles = new List<float>();
                foreach (JointControl lJoint in joints)
                {
                    lJointAngles.Add(lJoint.GetAngle());
                }
                jointAngles.Set(lJointAngles);
            }
        }

        public void SetJointAngles(List<float> newJointAngles)
        {
            if (!TakeOwnership())
                return;

            jointAngles.Set(newJointAngles);
        }

        void ApplyJointAngles(List<float> newAngles)
        {
            // Lists shorter than the joint list are ignored; extra entries in longer lists are
            // skipped.
            if (newAngles.Count < joints.Count)
                return;

            for (int i = 0; i < joints.Count; i++)
                joints[i].SetAngle(newAngles[i]);
        }

        public void MoveJoint(int jointNumber, float movement)
        {
            if (jointNumber >= joints.Count)
                return;

            if (movement == 0)
                return;

            if (!TakeOwnership())
                return;

            JointControl lJoint = joints[jointNumber];

            // New angle = current + input × speed × frame time; for example, 10 + 0.5 × 45 × 0.02
            // gives 10.45 degrees.
            float rJointAngle = lJoint.GetAngle() + movement * lJoint.GetSpeed() * Time.deltaTime;

            // The shared list is edited in place and written back, so the other joints keep their
            // synced values.
            List<float> lJointAngles = jointAngles.Get();
            lJointAngles[jointNumber] = rJointAngle;
            jointAngles.Set(lJointAngles);
        }

        public bool ApplyAngles(float[] newAngles)
        {
            if(newAngles.Length < joints.Count)
                return false;

            for (int i = 0; i < joints.Count; i++)
                joints[i].SetAngle(newAngles[i]);

            // Joints are set whenever the array is long enough, but true is returned only when the
            // lengths match exactly.
            return newAngles.Length <= joints.Count;
        }

        public float[] GetCurrentAnglesArray()
        {
            // Read from the joints themselves, so this can differ from the synced list that
            // GetCurrentAngles returns.
            float[] rAngles = new float[joints.Count];
            for (int i = 0; i < joints.Count; i++)
            {
                rAngles[i] = joints[i].GetAngle();
            }
            return rAngles;
        }

        public List<float> GetCurrentAngles()
        {
            return jointAngles.Get();
        }
    }

}
