// Stand-in for UnityEngine.AudioClip (Unity engine): blank placeholder, no samples.
namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        public float length;
    }
}
