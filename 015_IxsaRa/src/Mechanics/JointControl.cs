/*
 * Models one rotational joint that turns its transform about a local axis. SetAngle clamps the
 * request into [minAngle, maxAngle] and reports whether clamping occurred. ApplyAngle stores the
 * value and sets localRotation to a rotation about axis starting from identity. GetAngle returns
 * the stored value rather than reading it back from the transform.
 */
using UnityEngine;

namespace Mechanics
{
    public class JointControl : MonoBehaviour
    {
        public float speed = 45;

        [Header("Joint Parameters")]
        [Tooltip("Define rotation axis in local coordinates")]
        public Vector3 axis;

        public float minAngle;
        public float maxAngle;

        private float currentAngle;

        [SerializeField] private bool debugOutput;
        
        void Start()
        {
            // Reorders limits that were entered in reverse in the inspector.
            SetAngleLimits(minAngle, maxAngle);
        }

        // Update is called once per frame
        void Update()
        {

        }

        /// <summary>
        /// Swapped input is accepted: (30, −10) gives min −10 and max 30.
        /// </summary>
        public void SetAngleLimits(float newMin, float newMax)
        {
            if(newMin > newMax)
            {
                float temp = newMax;
                newMax = newMin;
                newMin = temp;
            }
            minAngle = newMin;
            maxAngle = newMax;
        }

        public bool SetAngle(float angle)
        {
            //not really a joint
            if (axis.magnitude == 0)
            {
                // A zero axis leaves the joint unmoved, and the call returns the same false as an
                // in-range request.
                return false;
            }

           
            bool limitReached = false;

            // Out-of-range requests snap to the nearer limit and return true; with min −10, a
            // request of −25 applies −10.
            if (angle < minAngle)
            {
                ApplyAngle(minAngle);
                limitReached = true;
            }
            else if (angle > maxAngle)
            {
                ApplyAngle(maxAngle);
                limitReached = true;
            }
            else
            {
                if(debugOutput == true)
                {
                    Debug.Log("Set angle for " + transform.name + " - " + angle);
                }
                ApplyAngle(angle);
            }

            return limitReached;
        }

        /// <summary>
        /// Public and unclamped, so limits apply only when SetAngle is used.
        /// </summary>
        public void ApplyAngle(float newAngle)
        {
            currentAngle = newAngle;

            // Replaces the whole local rotation instead of adding to it, so the angle is absolute
            // with respect to the parent.
            transform.localRotation = Quaternion.AngleAxis(newAngle, axis);
        }



        public float GetAngle()
        {
            return currentAngle;
        }

        public float GetSpeed()
        {
            return speed;
        }

        public Vector3 GetAxis() => axis;
        public void SetAxis(Vector3 newAxis) { axis = newAxis; }
        public float GetMinAngle() => minAngle;
        /// <summary>
        /// Unlike SetAngleLimits, these setters do not reorder an inverted pair.
        /// </summary>
        public void SetMinAngle(float newMin) { minAngle = newMin; }
        public float GetMaxAngle() => maxAngle;
        public void SetMaxAngle(float newMax) { maxAngle = newMax; }
    }
}
