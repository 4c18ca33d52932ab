// Stand-in for UnityEngine.AudioClip (Unity engine): blank placeholder, no samples; a downloaded clip keeps its MP3 bytes (no decoding).
namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        public float length;

        internal byte[] encodedData;
        public bool loadedData => encodedData != null;
        public bool UnloadAudioData() { encodedData = null; return true; }
    }
}
