// Stand-in for UnityEngine.Rigidbody (Unity engine): a plain marker component; no dynamics.
namespace UnityEngine
{
    public partial class Rigidbody : Component { }
}
