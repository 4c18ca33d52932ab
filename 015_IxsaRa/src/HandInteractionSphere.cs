using UnityEngine;
using UnityEngine.XR.Hands;

/// <summary>
/// The touch-interaction sphere of a tracked hand: shown while the hand is tracked, hidden while
/// tracking is lost.
/// </summary>
public class HandInteractionSphere : MonoBehaviour
{
    public XRHandTrackingEvents trackingEvents;
    public GameObject handInteractionSphere;

    void Start()
    {
        if (trackingEvents == null)
        {
            return;
        }
        trackingEvents.trackingChanged.AddListener(OnTrackingChanged);
        OnTrackingChanged(trackingEvents.handIsTracked);
    }

    void OnTrackingChanged(bool tracked)
    {
        if (handInteractionSphere != null)
        {
            handInteractionSphere.SetActive(tracked);
        }
    }
}
