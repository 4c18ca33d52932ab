/*
 * A singleton that plays interface sounds one-shot through an AudioSource on its own object,
 * adding one when none exists. It also lets the volume be set from anywhere.
 */
using UnityEngine;
using TelneMex;
using TMPro;

namespace IxsaRa.UI
{
    public class UIAudioSource : Singleton<UIAudioSource>
    {
        [Range(0f, 1f)]
        public float volume = 0.5f;

        AudioSource audioSource;
        protected override void Initialize()
        {            
            audioSource = gameObject.GetComponent<AudioSource>();

            if (audioSource==null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
                // Only a newly added source takes the volume field; an existing AudioSource keeps
                // its own volume until UpdateVolume is called.
                audioSource.volume = volume;                
            }                                   
        }

        public static void Play(AudioClip audioClip)
        {
            UIAudioSource.instance.audioSource.PlayOneShot(audioClip);
        }

        public static void UpdateVolume(float value)
        {            
            // Clamps to 0 through 1, so 1.5 is stored as 1, then copies the stored value to the
            // source.
            UIAudioSource.instance.volume = System.Math.Clamp(value, 0, 1);
            UIAudioSource.instance.audioSource.volume = UIAudioSource.instance.volume;
        }
    }
}
