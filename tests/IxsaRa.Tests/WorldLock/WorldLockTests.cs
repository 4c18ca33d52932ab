/*
 * Builds the world-lock setup the way the HMD scene holds it: a tagged main camera, a tracking
 * ARSession, and an inactive object that gets an ARAnchorManager and a WorldLockCoordinator.
 * Construction waits until the coordinator reports that it is initialized. The coordinator's async
 * calls are finished by stepping the Player, and persistence is checked through AnchorJsonStore,
 * whose file is deleted first so no anchors saved earlier are loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using WorldLock;
using Xunit;

namespace IxsaRa.Tests.WorldLock
{
    /// <summary>Anchor lifecycle and world-reference fusion (014) on the AR Foundation stand-in, as the HMD scene holds them.</summary>
    [Collection("Engine")]
    public class WorldLockTests : IDisposable
    {
        readonly WorldLockCoordinator coordinator;

        public WorldLockTests()
        {
            Player.Reset();
            if (File.Exists(AnchorJsonStore.FilePath)) File.Delete(AnchorJsonStore.FilePath);
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var session = new GameObject("AR Session").AddComponent<ARSession>();
            session.subsystem.trackingState = TrackingState.Tracking;
            var go = new GameObject("WorldLock");
            // Components added to an inactive object do not get Awake or OnEnable yet, so the
            // manager can be set into the coordinator's anchorManager field before the coordinator
            // starts.
            go.SetActive(false);
            var manager = go.AddComponent<ARAnchorManager>();
            coordinator = go.AddComponent<WorldLockCoordinator>();
            IxsaRa.Tests.Navigation.NavRig.Set(coordinator, "anchorManager", manager);
            go.SetActive(true);
            Assert.True(Player.StepUntil(() => coordinator.IsInitialized));
        }

        public void Dispose() => Player.Reset();

        /// <summary>
        /// Steps the player until the task completes, then returns Result, which rethrows a fault
        /// wrapped in an AggregateException.
        /// </summary>
        static T Run<T>(Task<T> task) { Assert.True(Player.StepUntil(() => task.IsCompleted)); return task.Result; }

        [Fact]
        public void AnchorsAreCreatedPersistedMovedAndDeleted()
        {
            int before = coordinator.Records.Count; // the default anchor made at start
            var rec = Run(coordinator.CreateAnchorAsync(new Vector3(1, 0, 2), Quaternion.identity, "table"));
            Assert.Equal("table", rec.userLabel);
            Assert.False(string.IsNullOrEmpty(rec.platformUuid));
            // The store gains exactly one record for the new anchor.
            Assert.Equal(before + 1, AnchorJsonStore.LoadAll().Count());

            Assert.True(Run(coordinator.MoveAnchorAsync(rec.logicalId, new Vector3(3, 0, 2), Quaternion.identity)));
            // A move also rewrites the stored lastKnownWorldPose.
            Assert.Equal(new Vector3(3, 0, 2), AnchorJsonStore.LoadAll().Single(r => r.logicalId == rec.logicalId).lastKnownWorldPose.position);

            Assert.True(Run(coordinator.DeleteAnchorAsync(rec.logicalId)));
            Assert.DoesNotContain(AnchorJsonStore.LoadAll(), r => r.logicalId == rec.logicalId);
        }

        [Fact]
        public void FusionFollowsTheBestQualityTierOnly()
        {
            var good = Run(coordinator.CreateAnchorAsync(new Vector3(2, 0, 0), Quaternion.identity, "good"));
            var weak = Run(coordinator.CreateAnchorAsync(new Vector3(-2, 0, 0), Quaternion.identity, "weak"));
            // One step lets the anchor objects appear. Each one is then found as the anchor
            // nearest its creation point.
            Player.Step(0.1f);
            var anchors = UnityEngine.Object.FindObjectsOfType<ARAnchor>();
            var goodAnchor = anchors.OrderBy(a => (a.transform.position - new Vector3(2, 0, 0)).sqrMagnitude).First();
            var weakAnchor = anchors.OrderBy(a => (a.transform.position - new Vector3(-2, 0, 0)).sqrMagnitude).First();
            // Every anchor except the good one, the default anchor included, is set to Limited.
            foreach (var a in anchors) if (a != goodAnchor) a.trackingState = TrackingState.Limited;

            Pose? reported = null;
            coordinator.OnWorldReferenceUpdated += p => reported = p;
            // The limited anchors (default one included) stay acceptable only; the tracked one becomes perfect and alone sets the reference.
            weakAnchor.transform.position += new Vector3(0, 0, 1f);
            goodAnchor.transform.position += new Vector3(0, 0, 0.5f);
            Player.Step(0.1f);
            coordinator.RecalculateFusion(); // the jump counts as motion: no anchor is good enough yet
            Assert.Equal(0f, coordinator.WorldReference.position.z, 3);
            coordinator.RecalculateFusion(); // standing still again: the tracked anchor is in the perfect tier
            Assert.Equal(0.5f, coordinator.WorldReference.position.z, 3);
            Assert.NotNull(reported);
            var snapshot = coordinator.GetRuntimeSnapshot();
            // The runtime snapshot reports the weak anchor's Limited state as
            // SimpleTracking.Limited.
            Assert.Equal(SimpleTracking.Limited, snapshot.Single(s => s.logicalId == weak.logicalId).tracking);
        }
    }
}
