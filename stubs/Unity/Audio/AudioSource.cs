// Stand-in for UnityEngine.AudioSource (Unity engine): plain holder, no audio output; the playback time is what the host sets.
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float time;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; time = 0; }
    }
}
