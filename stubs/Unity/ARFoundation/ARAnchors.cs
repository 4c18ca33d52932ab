// Stand-in for AR Foundation 6 anchors (AR Foundation / ARSubsystems packages): anchors are GameObjects at the requested pose;
// save/load/erase keep the saved poses in memory (the device store); change events come one frame later, as AR Foundation reports them.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.XR.ARSubsystems
{
    public struct SerializableGuid : IEquatable<SerializableGuid>
    {
        readonly ulong low, high;
        public SerializableGuid(ulong guidLow, ulong guidHigh) { low = guidLow; high = guidHigh; }
        public bool Equals(SerializableGuid other) => low == other.low && high == other.high;
        public override bool Equals(object obj) => obj is SerializableGuid g && Equals(g);
        public override int GetHashCode() => (low, high).GetHashCode();
        public static bool operator ==(SerializableGuid a, SerializableGuid b) => a.Equals(b);
        public static bool operator !=(SerializableGuid a, SerializableGuid b) => !a.Equals(b);
        public override string ToString() => low.ToString("x16") + "-" + high.ToString("x16");
    }

    public struct XRResultStatus
    {
        public enum StatusCode { UnqualifiedSuccess = 0, UnknownError = -1, ProviderUninitialized = -2 }
        public XRResultStatus(StatusCode code) { statusCode = code; }
        public StatusCode statusCode { get; }
        public bool IsSuccess() => statusCode >= 0;
        public override string ToString() => statusCode.ToString();
    }

    public struct Result<T>
    {
        public Result(XRResultStatus status, T value) { this.status = status; this.value = value; }
        public XRResultStatus status { get; }
        public T value { get; }
    }

    public class XRAnchorSubsystemDescriptor
    {
        public bool supportsSaveAnchor = true;
        public bool supportsLoadAnchor = true;
    }

    public class XRAnchorSubsystem
    {
        /// <summary>
        /// The descriptor always reports save and load support here, whereas in AR Foundation these
        /// flags come from the platform provider.
        /// </summary>
        public XRAnchorSubsystemDescriptor subsystemDescriptor { get; } = new XRAnchorSubsystemDescriptor();
    }
}

namespace UnityEngine.XR.ARFoundation
{
    using UnityEngine.XR.ARSubsystems;

    public partial class ARAnchor : ARTrackable
    {
        public Pose pose => new Pose(transform.position, transform.rotation);
        public System.Guid sessionId { get; set; }
    }

    public class ARTrackablesChangedEventArgs<TTrackable> where TTrackable : ARTrackable
    {
        public ARTrackablesChangedEventArgs(IReadOnlyList<TTrackable> added, IReadOnlyList<TTrackable> updated, IReadOnlyList<KeyValuePair<TrackableId, TTrackable>> removed)
        { this.added = added; this.updated = updated; this.removed = removed; }
        public IReadOnlyList<TTrackable> added { get; }
        public IReadOnlyList<TTrackable> updated { get; }
        public IReadOnlyList<KeyValuePair<TrackableId, TTrackable>> removed { get; }
    }

    public class ARAnchorManager : MonoBehaviour
    {
        static readonly Dictionary<SerializableGuid, Pose> savedAnchors = new Dictionary<SerializableGuid, Pose>();
        static ulong nextId = 1;
        static ARAnchorManager() { Player.ResetHooks += () => { savedAnchors.Clear(); nextId = 1; }; }

        readonly List<ARAnchor> added = new List<ARAnchor>();
        readonly List<KeyValuePair<TrackableId, ARAnchor>> removed = new List<KeyValuePair<TrackableId, ARAnchor>>();
        readonly List<ARAnchor> updated = new List<ARAnchor>();

        public UnityEvent<ARTrackablesChangedEventArgs<ARAnchor>> trackablesChanged = new UnityEvent<ARTrackablesChangedEventArgs<ARAnchor>>();
        public XRAnchorSubsystem subsystem { get; } = new XRAnchorSubsystem();

        ARAnchor CreateAnchor(Pose pose)
        {
            var go = new GameObject("Anchor");
            go.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var anchor = go.AddComponent<ARAnchor>();
            anchor.trackableId = new TrackableId(nextId++, 0xA);
            added.Add(anchor);
            return anchor;
        }

        /// <summary>
        /// Adding always succeeds in this stub; AR Foundation can return a failed status, for
        /// example when the subsystem is not running.
        /// </summary>
        public Task<Result<ARAnchor>> TryAddAnchorAsync(Pose pose) =>
            Task.FromResult(new Result<ARAnchor>(new XRResultStatus(XRResultStatus.StatusCode.UnqualifiedSuccess), CreateAnchor(pose)));

        public bool TryRemoveAnchor(ARAnchor anchor)
        {
            if (anchor == null) return false;
            removed.Add(new KeyValuePair<TrackableId, ARAnchor>(anchor.trackableId, anchor));
            Destroy(anchor.gameObject);
            return true;
        }

        /// <summary>
        /// The cancellation token is ignored and the task is already complete on return, unlike AR
        /// Foundation, where saving runs on the provider and can be cancelled.
        /// </summary>
        public Task<Result<SerializableGuid>> TrySaveAnchorAsync(ARAnchor anchor, CancellationToken cancellationToken = default)
        {
            var id = new SerializableGuid(anchor.trackableId.subId1 ^ (ulong)DateTime.UtcNow.Ticks, (ulong)Guid.NewGuid().GetHashCode() + 1);
            savedAnchors[id] = new Pose(anchor.transform.position, anchor.transform.rotation);
            return Task.FromResult(new Result<SerializableGuid>(Ok, id));
        }

        public Task<Result<ARAnchor>> TryLoadAnchorAsync(SerializableGuid savedAnchorGuid, CancellationToken cancellationToken = default)
        {
            if (!savedAnchors.TryGetValue(savedAnchorGuid, out var pose))
                return Task.FromResult(new Result<ARAnchor>(Failed, null));
            return Task.FromResult(new Result<ARAnchor>(Ok, CreateAnchor(pose)));
        }

        public Task<XRResultStatus> TryEraseAnchorAsync(SerializableGuid savedAnchorGuid, CancellationToken cancellationToken = default) =>
            Task.FromResult(savedAnchors.Remove(savedAnchorGuid) ? Ok : Failed);

        public Task<Result<NativeArray<SerializableGuid>>> TryGetSavedAnchorIdsAsync(Allocator allocator, CancellationToken cancellationToken = default) =>
            Task.FromResult(new Result<NativeArray<SerializableGuid>>(Ok, new NativeArray<SerializableGuid>(new List<SerializableGuid>(savedAnchors.Keys).ToArray(), allocator)));

        static XRResultStatus Ok => new XRResultStatus(XRResultStatus.StatusCode.UnqualifiedSuccess);
        static XRResultStatus Failed => new XRResultStatus(XRResultStatus.StatusCode.UnknownError);

        /// <summary>
        /// The updated list is never filled here, so change events report only adds and removals,
        /// whereas AR Foundation also reports anchors whose pose changed.
        /// </summary>
        void Update()
        {
            if (added.Count == 0 && updated.Count == 0 && removed.Count == 0) return;
            var args = new ARTrackablesChangedEventArgs<ARAnchor>(added.ToArray(), updated.ToArray(), removed.ToArray());
            added.Clear(); updated.Clear(); removed.Clear();
            trackablesChanged.Invoke(args);
        }
    }
}
