/*
 * Plays a metronome whose tempo is a shared network property. Each frame the beat index is
 * computed from the connection's clock rather than counted locally. Even beats show one object and
 * play bop; odd beats show the other and play bip.
 */
using Unity.Collections;
using UnityEngine;
using TelneMex;

public class Metronome : NetworkObject
{
    public AudioSource bip;
    public AudioSource bop;
    public GameObject even;
    public GameObject odd;
    private float _bpm = 100f;
    public bool playAudio = true;
    int beat = 0;

    private float beatTime => 60 / _bpm;
    private NetworkProperty<float> bpm;


    protected override void Awake()
    {
        bpm = new NetworkProperty<float>(bpm => _bpm = bpm, _bpm);
        AddProperty("bpm", bpm);
        base.Awake();
    }

    double lastBeatTime = 0;
    double lastDspTime = 0;
    double t = 0;

    private void OnAudioFilterRead(float[] data, int channels)
    {
        // Only logs the gap between the connection clock and the audio clock, which is advanced by
        // frame time while the DSP time is unchanged.
        var dspTime = UnityEngine.AudioSettings.dspTime;
        if (dspTime == lastDspTime)
        {
            t += Time.unscaledDeltaTime;
        }
        else
        {
            t = dspTime;
            lastDspTime = dspTime;
        }

        var delta = t - connection.GetTime();
        Debug.Log($"delta: {delta:F3}");
    }

    void Update()
    {
        var t = connection.GetTime();
        if (t - lastBeatTime > beatTime)
        {
            // Snaps to the last whole beat. For example, at 100 BPM beatTime is 0.6 s, so t 12.9
            // gives leftover 0.3, lastBeatTime 12.6 and beat 21, which is odd and plays bip.
            var leftOver = t % beatTime;
            lastBeatTime = t - leftOver;
            beat = (int)Mathf.Floor((float)(t / beatTime));
            if (beat % 2 == 0)
            {
                even?.SetActive(true);
                odd?.SetActive(false);
                if (playAudio)
                    bop.Play();
            }
            else
            {
                even?.SetActive(false);
                odd?.SetActive(true);
                if (playAudio)
                    bip.Play();
            }
        }
    }

    public void SetBPM(float x)
    {
        // Ownership is taken first, and the value is then written only if it differs from the
        // current one.
        TakeOwnership();
        bpm.SetIfChanged(x);
    }
}
