// Stand-in for UnityEngine.AudioSource (Unity engine): plain holder of clip, time, pitch, volume and loop, no audio output; the playback
// time is what the host sets; one-shot sounds are recorded in UnityEngine.StandIn.AudioOutput for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float time;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; time = 0; }

        public float pitch = 1f;

        public float volume { get; set; } = 1f;

        public void PlayOneShot(AudioClip clip) => StandIn.AudioOutput.Record(this, clip);

        public bool loop;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The host's view of the audio device: every one-shot sound started, in order (cleared by Player.Reset).</summary>
    public static class AudioOutput
    {
        static readonly List<(AudioSource source, AudioClip clip)> played = new List<(AudioSource, AudioClip)>();
        public static IReadOnlyList<(AudioSource source, AudioClip clip)> Played => played;

        static AudioOutput() { Player.ResetHooks += () => played.Clear(); }

        internal static void Record(AudioSource source, AudioClip clip) => played.Add((source, clip));
    }
}
