/*
 * Keeps one shared instance that plays an attach clip or a detach clip on a single AudioSource.
 */
using UnityEngine;

public class DockingAudioHandler : MonoBehaviour
{
    [SerializeField]
    private AudioClip attachedClip;
    [SerializeField]
    private AudioClip deattachedClip;
    [SerializeField]
    private AudioSource audioSource;

    public static DockingAudioHandler instance { get; private set; }

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            // Destroy(this) removes only this duplicate component. Its GameObject stays.
            Destroy(this);
        }
        else 
        {
            instance = this;
        }
    }

    void Start()
    {
        if(audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    public void PlayAttachClip()
    {
        // The clip is swapped on the shared source before Play, so any clip still playing is cut
        // off.
        audioSource.clip = attachedClip;
        audioSource.Play();
    }

    public void PlayDeattachClip()
    {
        audioSource.clip = deattachedClip;
        audioSource.Play();
    }
}
