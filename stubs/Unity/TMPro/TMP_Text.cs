// Stand-in for TextMeshPro text components (TextMeshPro package): hold their text, colour, font, font size and alignment; no text layout.
namespace TMPro
{
    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [UnityEngine.SerializeField] string m_text = "";
        [UnityEngine.SerializeField] TMP_FontAsset m_fontAsset;
        public virtual string text { get => m_text; set => m_text = value; }
        public virtual TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public void SetText(string sourceText) => text = sourceText;

        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text { }

    /// <summary>Font asset: a blank placeholder (no glyphs).</summary>
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516 }
}
