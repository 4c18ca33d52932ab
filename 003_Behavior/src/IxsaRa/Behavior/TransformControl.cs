using UnityEngine;

namespace IxsaRa.Behavior
{
    /// <summary>
    /// Drives one degree of freedom of this transform (a move, a turn or a scale along an axis)
    /// from a value kept inside [minLimit, maxLimit]. The pose at Awake is the rest pose that value
    /// 0 stands for.
    /// </summary>
    public abstract class TransformControl : MonoBehaviour
    {
        [SerializeField] protected Vector3 axis = Vector3.right;
        [SerializeField] protected float minLimit = 0;
        [SerializeField] protected float maxLimit = 1;
        [SerializeField] protected float value = 0;

        protected Vector3 restLocalPosition;
        protected Quaternion restLocalRotation;
        protected Vector3 restLocalScale;
        private bool restCaptured;

        protected virtual void Awake()
        {
            CaptureRest();
        }

        /// <summary>
        /// The rest pose is taken once, at Awake or at the first change before it.
        /// </summary>
        private void CaptureRest()
        {
            if (restCaptured) return;
            restCaptured = true;
            restLocalPosition = transform.localPosition;
            restLocalRotation = transform.localRotation;
            restLocalScale = transform.localScale;
        }

        public Vector3 GetAxis() => axis;

        public void SetAxis(Vector3 newAxis)
        {
            axis = newAxis;
            CaptureRest();
            Apply();
        }

        public float GetMinLimit() => minLimit;

        public float GetMaxLimit() => maxLimit;

        public void SetLimits(float min, float max)
        {
            minLimit = Mathf.Min(min, max);
            maxLimit = Mathf.Max(min, max);
            SetValue(value);
        }

        public float GetValue() => value;

        /// <summary>
        /// Values outside the limits are clamped to them.
        /// </summary>
        public void SetValue(float newValue)
        {
            value = Mathf.Clamp(newValue, minLimit, maxLimit);
            CaptureRest();
            Apply();
        }

        protected abstract void Apply();
    }

    /// <summary>
    /// Moves the transform from its rest position along the (normalized) axis by value.
    /// </summary>
    public class TranslationControl : TransformControl
    {
        protected override void Apply()
        {
            transform.localPosition = restLocalPosition + axis.normalized * value;
        }
    }

    /// <summary>
    /// Turns the transform from its rest rotation about the local axis by value degrees.
    /// </summary>
    public class RotationControl : TransformControl
    {
        protected override void Apply()
        {
            if (axis == Vector3.zero) return;
            transform.localRotation = restLocalRotation * Quaternion.AngleAxis(value, axis);
        }
    }

    /// <summary>
    /// Grows the rest scale along the axis by value.
    /// </summary>
    public class ScaleControl : TransformControl
    {
        protected override void Apply()
        {
            transform.localScale = restLocalScale + axis * value;
        }
    }
}
