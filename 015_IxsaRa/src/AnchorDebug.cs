/*
 * Logs anchors reported by the scene's AR anchor manager and destroys each one on the frame after
 * it is reported. Update keeps searching for the manager until one exists, then subscribes
 * TrackablesChanged, which collects added anchors into a list that the next Update logs, destroys
 * and empties.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.ARFoundation;

public class AnchorDebug : MonoBehaviour
{
    private List<ARAnchor> anchors = new();

    private ARAnchorManager anchorManager;

    void TrackablesChanged(ARTrackablesChangedEventArgs<ARAnchor> args)
    {
        Debug.Log("++A Trackables changed");

        // added
        foreach (var a in args.added)
        {
            Debug.Log("++A Added anchor: " + a.name);
            // Only added anchors are kept; updated ones are logged but not stored.
            anchors.Add(a);
        }

        // updated
        foreach (var a in args.updated)
        {
            Debug.Log("++A Updated anchor: " + a.name);
        }
    }

    void Update()
    {
        if (anchorManager == null)
        {
            // The search repeats every frame while no manager is found; once one is found, the
            // listener is added a single time.
            anchorManager = FindAnyObjectByType<ARAnchorManager>();
            if (anchorManager != null)
            {
                Debug.Log("++A AnchorManager found!");
                anchorManager.trackablesChanged.AddListener(TrackablesChanged);
            }
        }

        // debug print the anchor poses and ids, then release the ARAnchors
        // EVERY FRAME
        if (anchors.Count > 0)
        {
            Debug.Log("++A Anchors found: " + anchors.Count);
            foreach (var a in anchors)
            {
                Debug.Log("++A Anchor: " + a.pose.position + " " + a.trackingState + " " + a.trackableId + " / " + a.sessionId);
                Debug.Log("++A Destroy Anchor " + a.name);
                Destroy(a.gameObject);
            }

            // Cleared after the loop so the list is not modified while it is being enumerated.
            anchors.Clear();
        }
    }
}
