// Stand-in for UnityEngine.UI graphics and controls (Unity UI): Graphic, Image, Selectable, Slider keep their state and fire their events.
using System;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic { }

    public partial class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public partial class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        float minimum, maximum = 1f, current;
        public SliderEvent onValueChanged = new SliderEvent();
        public bool wholeNumbers { get; set; }
        public float minValue { get => minimum; set { minimum = value; Set(current, false); } }
        public float maxValue { get => maximum; set { maximum = value; Set(current, false); } }
        public float value { get => current; set => Set(value, true); }
        public float normalizedValue { get => Mathf.Approximately(minimum, maximum) ? 0 : Mathf.InverseLerp(minimum, maximum, current); set => this.value = Mathf.Lerp(minimum, maximum, value); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, minimum, maximum);
            if (wholeNumbers) v = Mathf.Round(v);
            if (current == v) return;
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
