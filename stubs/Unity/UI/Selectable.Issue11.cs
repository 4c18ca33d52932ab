// Stand-in for UnityEngine.UI.Selectable (Unity UI): the target graphic seen as an Image.
namespace UnityEngine.UI
{
    public partial class Selectable
    {
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }
}
