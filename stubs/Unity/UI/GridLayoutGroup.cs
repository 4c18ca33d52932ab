// Stand-in for UnityEngine.UI.GridLayoutGroup (Unity UI): cell size, spacing, padding and column count held; layout is not computed.
namespace UnityEngine.UI
{
    public partial class GridLayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();
        public Vector2 cellSize = new Vector2(100, 100);
        public Vector2 spacing = Vector2.zero;
        public int constraintCount = 2;
    }
}
