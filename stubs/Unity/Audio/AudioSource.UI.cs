// Stand-in for UnityEngine.AudioSource (Unity engine), UI sounds part: volume and PlayOneShot; no audio output, one-shot sounds are
// recorded in UnityEngine.StandIn.AudioOutput for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioSource
    {
        public float volume { get; set; } = 1f;

        public void PlayOneShot(AudioClip clip) => StandIn.AudioOutput.Record(this, clip);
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
