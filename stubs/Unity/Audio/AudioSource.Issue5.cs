// Stand-in for UnityEngine.AudioSource pitch and UnityEngine.Animator (Unity engine): held values; no audio output, no animation.
namespace UnityEngine
{
    public partial class AudioSource
    {
        public float pitch = 1f;
    }

    public class Animator : Behaviour { }
}
