// Stand-in for TMP_InputField content types (TextMeshPro): the content type is held; no input validation.
namespace TMPro
{
    public partial class TMP_InputField
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public ContentType contentType = ContentType.Standard;
    }
}
