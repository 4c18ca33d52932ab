// Stand-in for TextMeshPro text components (TextMeshPro package): hold their text and colour; no text layout.
namespace TMPro
{
    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text { }
}
