/*
 * Polls the hand subsystem behind a hand visualizer each frame and raises isTracking only when the
 * chosen hand's tracked state changes.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Hands;
using UnityEngine.XR.Hands.Samples.VisualizerSample;

public class XRTrackingHelper : MonoBehaviour
{
    public UnityEvent<bool> isTracking = new UnityEvent<bool>();
    [SerializeField] private HandVisualizer handVisualizer;
    [SerializeField] private bool isLeft;
    /// <summary>
    /// Starts false, so nothing is raised until the hand is first tracked, and no event fires while
    /// the subsystem is still null.
    /// </summary>
    private bool trackingLastFrame;
    // Update is called once per frame
    void Update()
    {
        CheckHandTracking();
    }

    private void CheckHandTracking()
    {
        if (handVisualizer.m_Subsystem == null) { return; }
        bool isCurrentlyTracked = isLeft ? handVisualizer.m_Subsystem.leftHand.isTracked : handVisualizer.m_Subsystem.rightHand.isTracked;
        if (isCurrentlyTracked != trackingLastFrame)
        {
            isTracking.Invoke(isCurrentlyTracked);
        }
        trackingLastFrame = isCurrentlyTracked;

    }

}
