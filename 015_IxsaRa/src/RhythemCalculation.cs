/*
 * Estimates a rhythm from back-and-forth movement along local z and pushes it to the shared
 * interpolation settings and the metronome. Only the owner of this object's NetworkObject
 * measures. Each direction reversal records the seconds since the previous one. Every third record
 * triggers an average that sets both the timeline offset and the BPM, then starts a fresh set.
 */
using TelneMex;
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine;

public class RhythemCalculation : MonoBehaviour
{
    public enum Direction
    {
        Forward,
        Backward,
        Null 
    }

    private float localZPosition;
    private float lastChangeTime;
    List<float> time = new List<float>();
    private Direction currentDirection = Direction.Null;
    private SharedInterpolationSettings sharedInterpolationSettings;
    private Metronome metronome;


    void Start()
    {
        sharedInterpolationSettings = GameObject.Find("NetworkConnection").GetComponent<SharedInterpolationSettings>();
        metronome = GameObject.Find("Metronome").GetComponent<Metronome>();
        localZPosition = transform.localPosition.z;
        lastChangeTime = Time.time;
    }

    void Update()
    {
        if (GetComponent<NetworkObject>().IsOwnedByMe()) {
            DetectChangeInDirection();
        }
    }

    private void DetectChangeInDirection()
    {
        float newLocalZPosition = transform.localPosition.z;
        Direction newDirection = Direction.Null;

        // Compared against the z captured in Start, since localZPosition is not reassigned, so a
        // reversal means crossing that starting depth. An exact match yields Null, which also
        // breaks the current run.
        if (newLocalZPosition > localZPosition)
        {
            newDirection = Direction.Forward;

        }
        else if (newLocalZPosition < localZPosition)
        {
            newDirection = Direction.Backward;
        }

        if(currentDirection != Direction.Null && newDirection != Direction.Null && newDirection != currentDirection)
        {
            // The first interval is measured from the time captured in Start.
            time.Add(Time.time - lastChangeTime);
            if (time.Count >= 3)
            {
                CalculateTimeOffset();
            }
            lastChangeTime = Time.time; 
        }

        currentDirection = newDirection;
        
    }
    private void CalculateTimeOffset()
    {

        float time1 = time[time.Count - 1];
        float time2 = time[time.Count - 2];
        float time3 = time[time.Count - 3];

        // Despite its name, this is the average interval in seconds. For example, 0.5, 0.6 and 0.7
        // give 0.6, which is used as the timeline offset and becomes 60 / 0.6 = 100 BPM.
        float bpm = (time1 + time2 + time3) / 3;

        sharedInterpolationSettings.TakeOwnership();
        sharedInterpolationSettings.SetTimelineOffset(bpm);
        metronome.SetBPM(60 / bpm);
        time.Clear();
    }
}
