using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Marker placed in a scene's root objects; when enableFlag is true, that scene uses tracker-based
/// registration.
/// </summary>
public class TrackingSpaceRegistrationByTrackerAnchor : MonoBehaviour
{
    public bool enableFlag = true;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
