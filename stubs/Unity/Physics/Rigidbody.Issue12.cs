// Stand-in for UnityEngine.Rigidbody.detectCollisions (Unity engine): held only (no dynamics).
namespace UnityEngine
{
    public partial class Rigidbody
    {
        public bool detectCollisions = true;
    }
}
