// Stand-in for audio download (UnityWebRequestMultimedia, DownloadHandlerAudioClip, AudioType; Unity engine): the MP3 bytes are fetched over HTTP and kept in the clip; no decoding, no audio output.
namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
}

namespace UnityEngine.Networking
{
    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal string url;
        internal AudioType audioType;

        public DownloadHandlerAudioClip(string uri, AudioType audioType) { url = uri; this.audioType = audioType; }

        /// <summary>The downloaded file as a clip named after its URL (no samples are decoded).</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var handler = www.downloadHandler as DownloadHandlerAudioClip;
            if (handler == null || handler.data == null) return null;
            return new AudioClip { name = handler.url, encodedData = handler.data };
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            var request = UnityWebRequest.Get(uri);
            request.downloadHandler = new DownloadHandlerAudioClip(uri, audioType);
            return request;
        }
    }
}
