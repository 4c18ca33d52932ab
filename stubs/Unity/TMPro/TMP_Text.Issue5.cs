// Stand-in for TMPro.TMP_Text (TextMeshPro), font size and alignment members: held values; no text layout.
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516 }

    public abstract partial class TMP_Text
    {
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }
}
