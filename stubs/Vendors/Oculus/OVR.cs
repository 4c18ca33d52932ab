// Stand-in for the Meta/Oculus Integration (OVRInput, OVRManager boundary and passthrough flag, OVRExtensions): no headset is attached;
// the host may connect controllers or configure a play area.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

public static class OVRInput
{
    [Flags] public enum Controller { None = 0, LTouch = 1, RTouch = 2, Touch = 3 }

    static Controller connected = Controller.None;
    static OVRInput() { Player.ResetHooks += () => connected = Controller.None; }

    /// <summary>Host side: which controllers are connected.</summary>
    public static void SetConnectedControllers(Controller controllers) => connected = controllers;
    public static bool IsControllerConnected(Controller controller) => controller != Controller.None && (connected & controller) == controller;
}

public class OVRBoundary
{
    public enum BoundaryType { OuterBoundary = 1, PlayArea = 256 }

    Vector3[] playArea;
    /// <summary>Host side: the play-area corners (tracking space); null = no boundary configured.</summary>
    public void SetPlayArea(Vector3[] corners) => playArea = corners;
    public bool GetConfigured() => playArea != null;
    public Vector3[] GetGeometry(BoundaryType boundaryType) => playArea == null ? new Vector3[0] : (Vector3[])playArea.Clone();
}

public partial class OVRManager : MonoBehaviour
{
    static OVRBoundary boundaryInstance = new OVRBoundary();
    static OVRManager() { Player.ResetHooks += () => { boundaryInstance = new OVRBoundary(); InputFocusAcquired = null; }; }

    public static OVRBoundary boundary => boundaryInstance;
#pragma warning disable CS0067 // raised by the headset runtime; none is attached
    public static event Action InputFocusAcquired;
#pragma warning restore CS0067

    public bool isInsightPassthroughEnabled;
}

public static class OVRExtensions
{
    /// <summary>Depth-first search of the descendants (and the parent itself) for a transform of the given name.</summary>
    public static Transform FindChildRecursive(this Transform parent, string name)
    {
        if (parent == null) return null;
        if (parent.name == name) return parent;
        foreach (Transform child in parent)
        {
            var found = FindChildRecursive(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
