// Stand-in for UnityEngine.ParticleSystem (Unity engine): holds whether it plays; no particles are simulated.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
