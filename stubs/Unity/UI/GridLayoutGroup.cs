// Stand-in for UnityEngine.UI.GridLayoutGroup (Unity UI package): type only; layout is not computed.
namespace UnityEngine.UI
{
    public partial class GridLayoutGroup : MonoBehaviour { }
}
