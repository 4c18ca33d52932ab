/*
 * A Unity Button that styles itself in Awake: its ColorBlock and the color of its child TMP_Text
 * come from GetStyle, which prefers styleRepository over UIStyle.instance.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class UIStyledButton : Button
    {

        public ElementStyle style;
        protected TMP_Text textComponent;
        protected UIStyle uiStyle;

        public UIStyleRepository styleRepository;

        protected UIStyle GetStyle()
        {
            if (styleRepository != null)
            {
                return styleRepository.GetUIStyle();
            }
            return UIStyle.instance;
        }

        protected override void Awake()
        {
            base.Awake();

            // Colors are taken before the parent lookup below, so without an assigned repository
            // they come from UIStyle.instance, while the text color may use a parent's repository.
            base.colors = GetStyle().GetColorBlock(style);

            if (styleRepository == null)
            {
                styleRepository = GetComponentInParent<UIStyleRepository>();
            }

            textComponent = GetComponentInChildren<TMP_Text>();
            if (textComponent)
            {
                textComponent.color = GetStyle().GetTextColor(style);
            }
        }


    }
}
