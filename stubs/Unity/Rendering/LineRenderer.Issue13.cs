// Stand-in for UnityEngine.LineRenderer alignment (Unity engine): the value is held; nothing is drawn.
namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public partial class LineRenderer
    {
        public LineAlignment alignment;
    }
}
