using UnityEngine;

namespace IxsaRa.Behavior
{
    /// <summary>
    /// Moves a TransformControl back and forth between its limits. Speed is in control units per
    /// second, or in fractions of the limit range per second when normalized. Within rampDistance
    /// of the end being approached the speed drops linearly, down to a tenth.
    /// </summary>
    public class TransformAnimator : MonoBehaviour
    {
        [SerializeField] private TransformControl transformControl;
        [SerializeField] private float speed = 1;
        [SerializeField] private float rampDistance = 0;
        [SerializeField] private bool normalized = false;

        private float direction = 1;

        public TransformControl GetTransformControl() => transformControl;
        public void SetTransformControl(TransformControl control) { transformControl = control; }
        public float GetSpeed() => speed;
        public void SetSpeed(float newSpeed) { speed = newSpeed; }
        public float GetRampDistance() => rampDistance;
        public void SetRampDistance(float distance) { rampDistance = distance; }
        public bool GetNormalized() => normalized;
        public void SetNormalized(bool isNormalized) { normalized = isNormalized; }

        void Update()
        {
            if (transformControl == null) return;
            float min = transformControl.GetMinLimit();
            float max = transformControl.GetMaxLimit();
            float range = max - min;
            if (range <= 0) return;

            float current = transformControl.GetValue();
            float step = (normalized ? speed * range : speed) * Time.deltaTime;
            float end = direction > 0 ? max : min;
            float toEnd = Mathf.Abs(end - current);
            if (rampDistance > 0 && toEnd < rampDistance)
            {
                step *= Mathf.Max(0.1f, toEnd / rampDistance);
            }

            float next = current + direction * step;
            if (next >= max) { next = max; direction = -1; }
            else if (next <= min) { next = min; direction = 1; }
            transformControl.SetValue(next);
        }
    }
}
