/*
 * Plays UI sound clips through one AudioSource on this object. When registerAllUiElementsInMenu is
 * set, Start hands this manager to every UIInteractable below it, including inactive ones, so
 * elements such as UIButton and UIDropDown play their clips through it.
 */
using System;
using UnityEngine;

namespace IxsaRa.UI
{
    public class UIAudioSourceManager : MonoBehaviour
    {
        [Range(0, 1)]
        public float volume = .5f;
        public bool registerAllUiElementsInMenu;
        private AudioSource audioSource;

        private void Start()
        {
            audioSource = gameObject.GetComponent<AudioSource>();
            if (audioSource == null)
            {
                // volume is applied only to an added AudioSource; an existing one keeps its own
                // volume until UpdateVolume is called.
                audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.volume = volume;
            }

            if (registerAllUiElementsInMenu)
            {
                foreach (UIInteractable uiInteractable in gameObject.GetComponentsInChildren<UIInteractable>(true))
                {
                    Register(uiInteractable);
                }

            }
        }

        public void Play(AudioClip audioClip)
        {
            Debug.Log("Play clip " + audioClip);
            audioSource.PlayOneShot(audioClip);
        }

        private void Register(UIInteractable uiInteractable)
        {
            uiInteractable.RegisterAudioSourceManager(this);
        }

        public void UpdateVolume(float value)
        {
            // For example, 1.4 becomes 1 and -0.2 becomes 0.
            volume = Math.Clamp(value, 0f, 1f);
            audioSource.volume = volume;
        }
    }
}
