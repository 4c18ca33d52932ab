// Stand-in for UnityEngine.AudioSource and AudioClip (Unity engine): no audio output; sounds that would play are recorded in
// UnityEngine.StandIn.AudioOutput for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object { }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume { get; set; } = 1f;

        public void Play() { isPlaying = true; StandIn.AudioOutput.Record(this, clip); }
        public void PlayOneShot(AudioClip clip) => StandIn.AudioOutput.Record(this, clip);
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The host's view of the audio device: every sound started, in order (cleared by Player.Reset).</summary>
    public static class AudioOutput
    {
        static readonly List<(AudioSource source, AudioClip clip)> played = new List<(AudioSource, AudioClip)>();
        public static IReadOnlyList<(AudioSource source, AudioClip clip)> Played => played;

        static AudioOutput() { Player.ResetHooks += () => played.Clear(); }

        internal static void Record(AudioSource source, AudioClip clip) => played.Add((source, clip));
    }
}
