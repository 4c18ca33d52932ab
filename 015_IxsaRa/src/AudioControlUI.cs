/*
 * Drives one microphone button icon and this object's canvas from voice and GUI-visibility state.
 * Awake loads four sprites, and Start subscribes to the GUI-visibility event and the VoiceManager
 * config and activity events, pulling current values at once so the UI is right before any event
 * fires. Each handler stores a bool and redraws through UpdateMicVisualization. The click handler
 * only calls VoiceManager and never changes local state, so the icon changes only when the config
 * or activity events come back.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Core;

public class AudioControlUI : MonoBehaviour
{
    private string audioOffSpritePath = "Textures/Icons/noSpeaker_wBG";
    private string micMutedSpritePath = "Textures/Icons/mute";
    private string micActiveSpritePath = "Textures/Icons/unmute";
    private string micActiveGreenSpritePath = "Textures/Icons/unmute_green";
    private Sprite audioOffSprite;
    private Sprite micMutedSprite;
    private Sprite micActiveSprite;
    private Sprite micActiveGreenSprite;

    [SerializeField]
    private Button micButton;
    [SerializeField]
    private Canvas canvas;

    private bool micMuted;
    private bool audioActive;
    private bool showUI;
    private bool audioEnabled;

    /// <summary>
    /// Sprites are loaded here rather than in Start because Start redraws the icon straight away
    /// through OnAudioConfigChanged.
    /// </summary>
    private void Awake()
    {
        audioOffSprite = Resources.Load<Sprite>(audioOffSpritePath);
        micMutedSprite = Resources.Load<Sprite>(micMutedSpritePath);

        micActiveSprite = Resources.Load<Sprite>(micActiveSpritePath);
        micActiveGreenSprite = Resources.Load<Sprite>(micActiveGreenSpritePath);
    }

    //
    // Start is called before the first frame update
    //
    private void Start()
    {
        ApplicationManager.instance.guiVisibilityChangedEvent.AddListener(UiVisibleChanged);
        UiVisibleChanged(ApplicationManager.instance.guiVisibilityFlag);

        VoiceManager.instance.OnAudioConfigChange.AddListener(OnAudioConfigChanged);
        OnAudioConfigChanged();

        // There is no initial pull for activity: audioActive starts false, so an unmuted mic shows
        // the plain icon until the first activity event arrives.
        VoiceManager.instance.OnAudioActivityChange.AddListener(UpdateAudioActive);

        // Each click moves one step through disabled, then enabled and unmuted, then muted, then
        // disabled again.
        micButton.onClick.AddListener(() =>
        {
            if (!audioEnabled)
            {
                VoiceManager.instance.SetEnable(true);
                VoiceManager.instance.SetMute(false);
            }
            else
            {
                if (!micMuted)
                    VoiceManager.instance.SetMute(true);
                else
                    VoiceManager.instance.SetEnable(false);
            }
        });
    }

    private void OnAudioConfigChanged()
    {
        audioEnabled = VoiceManager.instance.enable;
        // audioEnabled must be set before this call, because UpdateMicMuted redraws right away and
        // would otherwise use the old enable flag.
        UpdateMicMuted(VoiceManager.instance.mute);
        UpdateMicVisualization();
    }

    private void UpdateMicMuted(bool muted)
    {
        micMuted = muted;
        UpdateMicVisualization();
    }

    private void UpdateAudioActive(bool active)
    {
        audioActive = active;
        UpdateMicVisualization();
    }

    /// <summary>
    /// Priority is disabled, then muted, then speaking: the green icon needs enabled, unmuted and
    /// audioActive all true.
    /// </summary>
    private void UpdateMicVisualization()
    {
        if (!audioEnabled)
        {
            micButton.GetComponent<Image>().sprite = audioOffSprite;
            return;
        }

        if (micMuted)
        {
            micButton.GetComponent<Image>().sprite = micMutedSprite;
            return;
        }

        // mic is unmuted
        micButton.GetComponent<Image>().sprite = audioActive ?
                                            micActiveGreenSprite :
                                            micActiveSprite;
    }

    private void UiVisibleChanged(bool vis)
    {
        showUI = vis;
        UpdateUiVisibilty();
    }

    private void UpdateUiVisibilty()
    {
        if (showUI)
            canvas.enabled = true;
        else
            canvas.enabled = false;
    }
}
