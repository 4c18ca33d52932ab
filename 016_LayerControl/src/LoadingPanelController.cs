/*
 * Drives a loading panel's title, step label, progress slider and percent label, each optional and
 * skipped when unassigned. Awake pushes the serialized values through SetAll, and SetProgress
 * clamps input to 0..1 before updating both the slider and the percentage text.
 */
using UnityEngine;
using TMPro;

namespace LayerControl
{
    [DisallowMultipleComponent]
    public class LoadingPanelController : MonoBehaviour
    {
        [Header("UI (TMP)")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text stepText;
        [SerializeField] private TMP_Text percentText;

        [Header("Formatting")]
        [SerializeField] private string percentFormat = "{0:0}%";

        [Header("Progress (0..1)")]
        [SerializeField] private UnityEngine.UI.Slider progressSlider;
        [SerializeField, Range(0f, 1f)] private float initialProgress = 0f;

        private void Awake()
        {
            // Keeps whatever text the labels already hold; without a title label, the fallback
            // string is discarded by SetTitle.
            SetAll(titleText ? titleText.text : "Loading...",
                   stepText  ? stepText.text  : "",
                   initialProgress);
        }

        // ---- 外部 API ----
        public void SetTitle(string title)
        {
            if (titleText) titleText.text = title ?? "";
        }

        public void SetStep(string step)
        {
            if (stepText) stepText.text = step ?? "";
        }

        public void SetProgress(float p01)
        {
            p01 = Mathf.Clamp01(p01);

            if (progressSlider)
            {
                // 念のためSliderの0..100値型は避け、0..1で運用
                if (progressSlider.minValue != 0f) progressSlider.minValue = 0f;
                // The range is forced to 0..1 on every call so the clamped value maps directly,
                // and wholeNumbers off stops it snapping to 0 or 1.
                if (progressSlider.maxValue != 1f) progressSlider.maxValue = 1f;
                progressSlider.wholeNumbers = false;
                progressSlider.value = p01;
            }

            if (percentText)
            {
                // The format receives 0..100; for example, 0.456 gives 45.6, which "{0:0}%" shows
                // as 46%.
                percentText.text = string.Format(percentFormat, p01 * 100f);
            }
        }

        public void SetAll(string title, string step, float p01)
        {
            SetTitle(title);
            SetStep(step);
            SetProgress(p01);
        }

        // 表示／非表示（GameObject自体の有効化）
        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
