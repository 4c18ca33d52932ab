// Stand-in for TextMeshPro text components (TextMeshPro package): hold their text, colour and font; no text layout.
namespace TMPro
{
    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public virtual TMP_FontAsset font { get; set; }
        public void SetText(string sourceText) => text = sourceText;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text { }

    /// <summary>Font asset: a blank placeholder (no glyphs).</summary>
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }
}
