// Stand-in for UnityEngine.AudioSource/AudioClip (Unity engine): holders that record what was played; no audio output.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool isPlaying { get; private set; }
        public AudioClip lastPlayed { get; private set; }

        public void Play() { isPlaying = clip != null; lastPlayed = clip; }
        public void PlayOneShot(AudioClip shot) { lastPlayed = shot; }
        public void Stop() => isPlaying = false;
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18 }
}
