using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace IxsaRa.UI
{
    /// <summary>
    /// Swaps a UI Image sprite between a normal and a hover sprite when the pointer enters/exits.
    /// Intended to sit on the same GameObject as a UnityEngine.UI.Toggle.
    /// </summary>
    [RequireComponent(typeof(Toggle))]
    public class ToggleHover : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] protected Sprite normalImage;
        [SerializeField] protected Sprite hoverImage;
        /// <summary>
        /// If no image is assigned, enter and exit change nothing. The sprite does not depend on
        /// the toggle's isOn state.
        /// </summary>
        [SerializeField] protected Image toggleImage;

        protected Toggle toggle;

        private void Awake()
        {
            toggle = GetComponent<Toggle>();
        }

        /// <summary>
        /// Empty on purpose; presses do nothing here.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) { }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Debug.Log("ToggleHover: ENTER");
            // Always preview hover visual on pointer enter
            if (toggleImage != null)
                toggleImage.sprite = hoverImage;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Debug.Log("ToggleHover: EXIT");
            // Always restore the normal visual on pointer exit
            if (toggleImage != null)
                toggleImage.sprite = normalImage;
        }
    }
}
