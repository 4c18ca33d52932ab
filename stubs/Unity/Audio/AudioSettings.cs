// Stand-in for UnityEngine.AudioSettings (Unity engine): the audio clock follows the frame clock; no audio device.
namespace UnityEngine
{
    public static class AudioSettings
    {
        public static double dspTime => Time.timeAsDouble;
    }
}
