// Stand-in for UnityEngine.UI graphics (Unity UI): Graphic, MaskableGraphic, Image hold their colour and sprite; nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>Unity tweens the canvas renderer's tint (not <see cref="color"/>); here the target tint is only held.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { crossFadeTarget = targetColor; }
        internal Color crossFadeTarget = Color.white;
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}
