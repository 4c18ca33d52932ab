/*
 * Plays one clip through the shared UIAudioSource and ignores calls within 0.05 seconds of the
 * last play. lastPlayedTime starts at -1, so the first call always plays.
 */
using UnityEngine;

namespace IxsaRa.UI
{
    public class PlayAudioOnEvent : MonoBehaviour
    {
        [SerializeField]
        private AudioClip audioClip;
        private float lastPlayedTime = -1;

        public void Play()
        {
            if((Time.time - lastPlayedTime)>0.05f)
            {
                UIAudioSource.Play(audioClip);
                this.lastPlayedTime = Time.time;
            }
        }


    }
}
