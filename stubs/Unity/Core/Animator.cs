// Stand-in for UnityEngine.Animator (Unity engine): a plain component; no animation.
namespace UnityEngine
{
    public class Animator : Behaviour { }
}
