/*
 * Plays a sound and tints the object yellow when a trigger collider enters, turning it blue once
 * every overlapping playback has run its clip length. A peer without a NetworkObject logs an error
 * and plays at once. Otherwise objects named Floor are ignored, and ownership decides between
 * delayed and instant playback.
 */
using TelneMex;
using System.Collections;
using UnityEngine;

public class PlaySoundOnCollision : MonoBehaviour
{
    public AudioSource sound;
    Material material;
    int playing;

    void Awake()
    {
        // Reading .material gives this renderer its own material copy, so colour changes affect
        // only this object.
        material = gameObject.GetComponent<Renderer>().material;
    }
    void OnCollisionEnter(Collision collider)
    {
        Debug.Log("Collision with Sound Object: " + collider.gameObject.name);
    }
    void OnTriggerEnter(Collider collider)
    {
        var networkObject = collider.gameObject.GetComponent<NetworkObject>();
        if (!networkObject) {
            Debug.LogError("PlaySoundOnCollision needs a NetworkObject on the peer.");
            Play();
            return;
        }
        if (sound != null && collider.gameObject.name != "Floor" )
        {
            // Objects owned locally wait InterpolatedNetworkTransform's timeline offset before
            // playing; objects owned by others play immediately.
            if (networkObject.IsOwnedByMe())
            {
                Debug.Log("SOUND collision with " + collider.gameObject.name + ", delayed");
                StartCoroutine(PlaySoundWithDelay(InterpolatedNetworkTransform.Settings.timelineOffset));
            }
            else
            {
                Debug.Log("SOUND collision with " + collider.gameObject.name + ", instant");
                Play();
            }
        }
    }

    IEnumerator PlaySoundWithDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        
        Play();
    }
    void Play()
    {
        sound.Play();
        // Counts overlapping playbacks. Two hits 0.2 s apart with a 1 s clip raise it to 2; the
        // first reset brings it to 1 and the object stays yellow, and the second reaches 0 and
        // sets blue.
        playing++;
        material.SetColor("_Color", Color.yellow);
        StartCoroutine(ResetColorWhenAudioEnds());
    }

    IEnumerator ResetColorWhenAudioEnds()
    {
        yield return new WaitForSeconds(sound.clip.length);
        playing--;
        if (playing < 1)
            material.SetColor("_Color", Color.blue);
    }
}
