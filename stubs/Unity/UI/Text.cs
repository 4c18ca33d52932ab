// Stand-in for UnityEngine.UI.Text (Unity UI package): holds its text; nothing is drawn.
namespace UnityEngine.UI
{
    public partial class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }
}
