/*
 * Keeps a lever value in 0..1 in step with the rotation of a lever object about one local axis,
 * between minAngle and maxAngle. In animated mode the value drives the object. SetLeverValue
 * clamps it, maps it linearly onto the angle range and writes that angle into one Euler component.
 * Otherwise LateUpdate reads the object's Euler angle, wraps it into the limits and converts it
 * back to a value. Either way, each accepted value is mirrored into the inspector field and raised
 * through leverValueChanged.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Behavior
{
    public class LeverBehavior : MonoBehaviour
    {
        [SerializeField] private bool animateLeverObj;
        [SerializeField] private GameObject leverObj;
        [SerializeField] private Vector3 leverAxis;
        [SerializeField] private float minAngle;
        [SerializeField] private float maxAngle;

        [Range(0, 1)]
        [SerializeField] private float leverInputValue;

        private float leverValue;
        /// <summary>
        /// Euler angle from the previous read; starting at float.MaxValue makes the first read
        /// always go through, and unchanged angles are skipped afterwards.
        /// </summary>
        private float leverRotLF = float.MaxValue;

        public UnityEvent<float> leverValueChanged = new UnityEvent<float>();

        #region unity_methods

        private void Awake()
        {
            if (leverObj == null)
            {
                // Without an object there is nothing to animate, so the lever falls back to read
                // mode, which then does nothing either.
                animateLeverObj = false;
            }
        }

        private void Start()
        {
            if (animateLeverObj)
            {
                // Pushes the inspector start value onto the object; no change event is raised
                // here.
                CalcLeverAngle(leverInputValue);
            }
            else
            {
                GetLeverValueFromObj();
            }
        }

        private void LateUpdate()
        {
            GetLeverValueFromObj();
        }

        private void Update()
        {
            // Lets the inspector slider drive the lever. SetLeverValue writes the clamped value
            // back into leverInputValue, so each edit is applied once.
            if (leverInputValue != leverValue)
            {
                SetLeverValue(leverInputValue);
            }
        }
        #endregion

        private void GetLeverValueFromObj()
        {
            if (!animateLeverObj
                && leverObj != null)
            {
                float angle = 0;
                Vector3 localAngles = leverObj.transform.localEulerAngles;
                // Only an exact component of 1 counts, tested as x, then y, then z; any other axis
                // reads angle 0.
                if (leverAxis.x == 1)
                {
                    angle = localAngles.x;
                }
                else if (leverAxis.y == 1)
                {
                    angle = localAngles.y;
                }
                else if (leverAxis.z == 1)
                {
                    angle = localAngles.z;
                }

                if (angle == leverRotLF)
                {
                    return;
                }
                leverRotLF = angle;
                // localEulerAngles reports angles in 0..360, so they are brought into the limit
                // range before being converted to a value.
                SetLeverAbsValue(SnapToAngleLimits(angle));
            }
        }

        private float SnapToAngleLimits(float angle)
        {
            float maxV = Mathf.Max(minAngle, maxAngle);
            float minV = Mathf.Min(minAngle, maxAngle);
            float returnAngle = angle;

            // Example: with limits -45..45, a reported 350 is above 45; one subtraction gives -10,
            // which is above -45 and is returned.
            if (returnAngle > maxV)
            {
                while (returnAngle > maxV)
                {
                    returnAngle -= 360.0f;
                }
                
                if (returnAngle > minV) // in allowed range
                {
                    return returnAngle;
                }
                else
                {
                    if (Mathf.Abs(returnAngle - minV) > Mathf.Abs(angle - maxV))
                    {
                        return maxV;
                    }
                    else
                    {
                        return minV;
                    }
                }
            }
            else if (returnAngle < minV)
            {
                while (returnAngle < minV)
                {
                    returnAngle += 360.0f;
                }

                if (returnAngle < maxV) // in allowed range
                {
                    return returnAngle;
                }
                else
                {
                    if (Mathf.Abs(returnAngle - minV) > Mathf.Abs(angle - maxV))
                    {
                        return minV;
                    }
                    else
                    {
                        return maxV;
                    }
                }
            }
            else
            {
                return returnAngle;
            }
        }

        /// <summary>
        /// Set Lever value between in 0 - 1 range
        /// </summary>
        /// <param name="newValue">between 0 and 1</param>
        public void SetLeverValue(float newValue)
        {
            leverValue = Mathf.Clamp01(newValue);
            leverInputValue = leverValue;
            CalcLeverAngle(leverValue);

            leverValueChanged.Invoke(leverValue);
        }

        /// <summary>
        /// Set Lever value should be between min and max angle 
        /// if not clamped to min or max
        /// </summary>
        /// <param name="newAbsValue">between min and max angle</param>
        public void SetLeverAbsValue(float newAbsValue)
        {
            // InverseLerp clamps to 0..1 and handles reversed limits: with minAngle 0 and maxAngle
            // 90, 45 gives 0.5 and 120 gives 1.
            float newValue = Mathf.InverseLerp(minAngle, maxAngle, newAbsValue);            
            SetLeverValue(newValue);
        }

        /// <summary>
        /// Calc the lever ange from spcified value (0 - 1 range)
        /// </summary>
        /// <param name="value">0 - 1 value</param>
        private void CalcLeverAngle(float value)
        {
            value = Mathf.Clamp01(value);
            // Example: minAngle -30, maxAngle 60 and value 0.5 give -30 + 90 * 0.5 = 15.
            float newAngle = minAngle + (maxAngle - minAngle) * value;
            if (animateLeverObj)
            {
                SetLeverRotation(newAngle);
            }
        }

        /// <summary>
        /// Set the angle of the lever obj
        /// </summary>
        private void SetLeverRotation(float newAngle)
        {
            if (leverObj == null)
            {
                return;
            }
            // Clamp needs the smaller bound first, so reversed limits are passed swapped.
            if (maxAngle < minAngle)
            {
                newAngle = Mathf.Clamp(newAngle, maxAngle, minAngle);
            }
            else
            {
                newAngle = Mathf.Clamp(newAngle, minAngle, maxAngle);
            }


            Vector3 objEulers = leverObj.transform.localEulerAngles;
            Vector3 newEulers;
            // Only the exact unit axes forward, right and up are supported; any other axis leaves
            // the rotation unchanged.
            if (leverAxis == Vector3.forward)
            {
                newEulers = new Vector3(objEulers.x, objEulers.y, newAngle);
            }
            else if (leverAxis == Vector3.right)
            {
                newEulers = new Vector3(newAngle, objEulers.y, objEulers.z);
            }
            else if (leverAxis == Vector3.up)
            {
                newEulers = new Vector3(objEulers.x, newAngle, objEulers.z);
            }
            else
            {
                newEulers = objEulers;
            }

            leverObj.transform.localEulerAngles = newEulers;
        }

        public void SetLeverAnimation(bool animation)
        {
            animateLeverObj = animation;
        }

        public bool GetLeverAnimation()
        {
            return animateLeverObj;
        }

        /// <summary>
        /// get value between 0 and 1
        /// </summary>
        public float GetLeverValue() => leverValue;

        /// <summary>
        /// get value between min and max angle
        /// </summary>
        public float GetLeverAbsoluteLevel()
        {
            // Same mapping as CalcLeverAngle: value 0.5 with limits 0..90 gives 45.
            return minAngle + (maxAngle - minAngle) * leverValue;
        }

        public float GetMinAngle() => minAngle;

        public float GetMaxAngle() => maxAngle;

        public GameObject GetLeverObj() => leverObj;

        public Vector3 GetLeverAxis() => leverAxis;
    }
}
