// Stand-in for UnityEngine.AudioSource.loop (Unity engine): held only.
namespace UnityEngine
{
    public partial class AudioSource
    {
        public bool loop;
    }
}
