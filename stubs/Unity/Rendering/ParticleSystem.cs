// Stand-in for UnityEngine.ParticleSystem (Unity engine): records playing state and emitted count; renders nothing.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int emittedCount { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Emit(int count) { emittedCount += count; }
    }
}
