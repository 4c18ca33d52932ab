// Stand-in for AR Foundation sessions, camera and images (AR Foundation / ARSubsystems packages): plain holders; no AR device, so nothing is tracked unless the host sets it.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.XR.ARSubsystems
{
    public enum TrackingState { None, Limited, Tracking }

    public struct TrackableId : IEquatable<TrackableId>
    {
        public ulong subId1, subId2;
        public TrackableId(ulong subId1, ulong subId2) { this.subId1 = subId1; this.subId2 = subId2; }
        public bool Equals(TrackableId other) => subId1 == other.subId1 && subId2 == other.subId2;
        public override bool Equals(object obj) => obj is TrackableId t && Equals(t);
        public override int GetHashCode() => (subId1, subId2).GetHashCode();
        public static bool operator ==(TrackableId a, TrackableId b) => a.Equals(b);
        public static bool operator !=(TrackableId a, TrackableId b) => !a.Equals(b);
        public override string ToString() => subId1.ToString("X16") + "-" + subId2.ToString("X16");
    }

    public class XRReferenceImage
    {
        public XRReferenceImage(string name) { this.name = name; }
        public string name { get; }
    }
}

namespace UnityEngine.XR.ARFoundation
{
    using UnityEngine.XR.ARSubsystems;

    public enum ARSessionState { None, Unsupported, CheckingAvailability, NeedsInstall, Installing, Ready, SessionInitializing, SessionTracking }

    /// <summary>The session's tracking state; no device tracks here unless the host sets it.</summary>
    public class XRSessionSubsystem
    {
        public TrackingState trackingState { get; set; } = TrackingState.None;
    }

    public class TrackableCollection<T> : IEnumerable<T>
    {
        readonly ICollection<T> items;
        public TrackableCollection(ICollection<T> items) { this.items = items; }
        public int count => items.Count;
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ARSession : MonoBehaviour
    {
        public XRSessionSubsystem subsystem { get; } = new XRSessionSubsystem();
        static ARSessionState sessionState = ARSessionState.None;
        static ARSession() { Player.ResetHooks += () => sessionState = ARSessionState.None; }
        /// <summary>
        /// The public setter lets the host drive the state; in AR Foundation callers can only read
        /// it.
        /// </summary>
        public static ARSessionState state { get => sessionState; set => sessionState = value; }
        public int resetCount { get; private set; }
        /// <summary>
        /// Only counts calls here; AR Foundation's Reset destroys the current session and its
        /// trackables and starts tracking afresh.
        /// </summary>
        public void Reset() => resetCount++;
    }

    public class ARCameraManager : MonoBehaviour { }
    public class ARCameraBackground : MonoBehaviour { }

    public abstract class ARTrackable : MonoBehaviour
    {
        public TrackableId trackableId { get; internal set; }
        /// <summary>
        /// Public setter and Tracking by default here; in AR Foundation a trackable's tracking
        /// state comes from the provider and cannot be set.
        /// </summary>
        public TrackingState trackingState { get; set; } = TrackingState.Tracking;
    }

    public class ARTrackedImage : ARTrackable
    {
        public XRReferenceImage referenceImage { get; set; }
    }

    public class ARTrackedImageManager : MonoBehaviour
    {
        readonly Dictionary<TrackableId, ARTrackedImage> images = new Dictionary<TrackableId, ARTrackedImage>();
        public TrackableCollection<ARTrackedImage> trackables => new TrackableCollection<ARTrackedImage>(images.Values);

        /// <summary>Host side: the camera recognises an image at a world pose.</summary>
        public ARTrackedImage AddTrackedImage(string imageName, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject("ARTrackedImage " + imageName);
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            go.transform.rotation = rotation;
            var img = go.AddComponent<ARTrackedImage>();
            img.referenceImage = new XRReferenceImage(imageName);
            img.trackableId = new TrackableId((ulong)images.Count + 1, 1);
            images[img.trackableId] = img;
            return img;
        }
    }
}
