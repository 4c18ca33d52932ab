// Stand-in for TMPro.TMP_InputField soft-keyboard flags (TextMeshPro): held values; there is no soft keyboard.
namespace TMPro
{
    public partial class TMP_InputField
    {
        public bool shouldHideSoftKeyboard;
        public bool shouldHideMobileInput;
    }
}
