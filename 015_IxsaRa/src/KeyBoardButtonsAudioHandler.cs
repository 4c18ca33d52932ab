/*
 * Plays or stops one AudioSource in step across the network for a set of child 3D buttons. Each
 * button receives this handler. SetPlayState takes ownership and publishes the bool, and the
 * change callback UpdateAudioState calls Play or Stop.
 */
using UnityEngine;
using TelneMex;

public class KeyBoardButtonsAudioHandler : NetworkObject
{
    [SerializeField]
    private AudioSource audioSource;


    public NetworkProperty<bool> playState;

    protected override void Awake()
    {
        playState = new NetworkProperty<bool>(UpdateAudioState);

        AddProperty("playState", playState);
        // Falls back to an AudioSource on the same GameObject when none is assigned.
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }


        base.Awake();
    }

    protected override void Start()
    {
        if (audioSource != null)
        {
            // Buttons get the handler only when an AudioSource exists. GetComponentsInChildren
            // without arguments finds active objects only.
            Button3dInteraction[] buttons = GetComponentsInChildren<Button3dInteraction>();

            foreach (var item in buttons)
            {
                item.audioHandler = this;
            }
        }

        base.Start();
    }

    public void SetPlayState(bool state)
    {
        TakeOwnership();
        playState.Set(state);
    }

    /// <summary>
    /// Has no effect when no AudioSource was found.
    /// </summary>
    private void UpdateAudioState(bool state)
    {
        if (audioSource != null)
        {
            if (state)
            {
                audioSource.Play();
            }
            else
            {
                audioSource.Stop();
            }
        }
    }

}
