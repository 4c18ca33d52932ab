/*
 * Starts a local audio source when its event volume reports an intersection and stops it when the
 * intersection ends.
 */
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;


// plays the audiosource (not networked) on intersection event
// used for dangerous areas
public class DangerousAreaSoundTrigger : MonoBehaviour
{
    private EventVolume eventVolume;
    private AudioSource audioSource;

    private void Start()
    {
        eventVolume = GetComponent<EventVolume>();
        audioSource = GetComponent<AudioSource>();

        // Both components must be on the same object at Start; if either is missing, no listener
        // is added.
        if (eventVolume && audioSource)
        {
            eventVolume.intersetionStateEvent.AddListener((flag) =>
            {
                if (flag)
                {
                    audioSource.Play();
                }
                else
                {
                    audioSource.Stop();
                }
            });
        }
    }
}
