// Stand-in for UnityEngine.UI graphics (Unity UI): Graphic, MaskableGraphic, Image hold their colour and sprite; a Graphic builds its
// vertices into a VertexHelper and is marked for rebuild; nothing is drawn.
// Values a scene sets are [SerializeField] fields (copied by Instantiate); events are readonly (each copy gets its own).
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : EventSystems.UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] Color m_CrossFadeTarget = Color.white;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>Unity tweens the canvas renderer's tint (not <see cref="color"/>); here the target tint is only held.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { m_CrossFadeTarget = targetColor; }

        /// <summary>Unity rebuilds the mesh before drawing; nothing is drawn here.</summary>
        public virtual void SetVerticesDirty() { }

        public virtual void SetAllDirty() { SetVerticesDirty(); }

        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = value; }
    }
}
