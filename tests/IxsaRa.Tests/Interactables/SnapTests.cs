/*
 * Drives snapping of a grabbed part onto a SnapTarget socket through the interaction manager's
 * select enter and exit, stepping the engine with Player.Step between phases. Socket builds a lone
 * target that faces back along -Z at yaw 0. Part builds a grabbable root with a plug target half a
 * unit ahead and a snap extension that holds the preview prefab. The tests check the preview while
 * the part is held, the pose and mutual links after release, the snapped and unsnapped events, and
 * which candidate wins when several are in reach. The Engine collection keeps these tests from
 * running in parallel with the other engine tests.
 */
using System;
using IxsaRa.Interactables;
using IxsaRa.Tests.Behavior;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using Xunit;

namespace IxsaRa.Tests.Interactables
{
    /// <summary>Snapping (006): a held part with SnapTargets released near another part's SnapTarget.</summary>
    [Collection("Engine")]
    public class SnapTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the reset runs before and after every test.
        /// </summary>
        public SnapTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        static SnapTarget Socket(string name, Vector3 position, float yaw)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(0, 180 + yaw, 0);        // facing back at the plug, turned by yaw
            return go.AddComponent<SnapTarget>();
        }

        /// <summary>
        /// Components are added while the root is inactive, so the extension's enable-time setup
        /// runs only at SetActive(true), after snapFeedbackPrefab has been assigned.
        /// </summary>
        static (SnapInteractableExtension snap, BaseInteractable grab, SnapTarget plug) Part(GameObject preview)
        {
            var root = SceneFields.InactiveRoot("Part");
            var grab = root.AddComponent<BaseInteractable>();
            var plug = root.Child("PlugEnd", new Vector3(0, 0, 0.5f)).AddComponent<SnapTarget>();
            var snap = root.AddComponent<SnapInteractableExtension>();
            snap.snapFeedbackPrefab = preview;
            root.SetActive(true);
            return (snap, grab, plug);
        }

        [Fact]
        public void ReleasingNearASocketPreviewsThenSnapsRotatesInStepsAndLinks()
        {
            var preview = new GameObject("Preview");
            preview.AddComponent<MeshRenderer>();
            var socket = Socket("Socket", new Vector3(0, 0, 2), 0);
            var (snap, grab, plug) = Part(preview);
            int snapped = 0, unsnapped = 0;
            snap.snapped.AddListener(() => snapped++);
            snap.unsnapped.AddListener(() => unsnapped++);
            // Yaw 20 puts the plug end at about (0.37, 0, 1.67), roughly 0.5 from the socket. The
            // 100 degree roll is what the step check below expects to round to 90.
            grab.transform.SetPositionAndRotation(new Vector3(0.2f, 0, 1.2f), Quaternion.Euler(0, 20, 100));
            var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
            var manager = grab.interactionManager;

            manager.SelectEnter(hand, grab);
            Player.Step(0.02f);
            // Instantiate appends (Clone) to the name, so this finds the preview shown while the
            // part is held.
            var shown = GameObject.Find("Preview(Clone)");
            Assert.NotNull(shown);
            // Kept to show that the preview stood where the part's root ends up after the snap.
            Vector3 previewPos = shown.transform.position;

            manager.SelectExit(hand, grab);
            Player.Step(0.02f);
            Assert.Null(GameObject.Find("Preview(Clone)"));
            Assert.True(Vector3.Distance(plug.transform.position, socket.transform.position) < 1e-4f);
            Assert.True(Vector3.Distance(previewPos, grab.transform.position) < 1e-4f);
            Assert.True(Vector3.Angle(plug.transform.forward, -socket.transform.forward) < 0.01f);
            Assert.Equal(90f, Vector3.Angle(plug.transform.up, socket.transform.up), 1);   // a 100 degree roll rounds to the 90 degree step
            Assert.Same(socket, plug.connectedSnapTarget);
            Assert.Same(plug, socket.connectedSnapTarget);
            Assert.Equal(1, snapped);

            // No frame is stepped between these calls, so the unlinking and the unsnapped event
            // happen within the release itself.
            manager.SelectEnter(hand, grab);
            grab.transform.position += new Vector3(5, 0, 0);
            manager.SelectExit(hand, grab);
            Assert.Null(plug.connectedSnapTarget);
            Assert.Null(socket.connectedSnapTarget);
            Assert.Equal(1, unsnapped);
        }

        [Fact]
        public void OnEqualDistanceTheBetterAlignedSocketWinsAndMismatchedStepsNeverSnap()
        {
            var (snap, grab, plug) = Part(new GameObject("Preview"));
            Vector3 end = plug.transform.position;
            // Skewed and Straight are both 0.3 from the plug end, so only their yaw, 30 against
            // 10, separates them. Nearest is closest at 0.1 but is left out because of its step
            // count.
            var skewed = Socket("Skewed", end + new Vector3(0.3f, 0, 0), 30);
            var straight = Socket("Straight", end + new Vector3(-0.3f, 0, 0), 10);
            var nearest = Socket("Nearest", end + new Vector3(0, 0.1f, 0), 0);
            nearest.rotationSteps = 3;                                        // steps differ from the plug's 4
            var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
            Player.Step(0.02f);

            grab.interactionManager.SelectEnter(hand, grab);
            // The snap is checked right after release, with no frame stepped after it.
            grab.interactionManager.SelectExit(hand, grab);

            Assert.Same(straight, plug.connectedSnapTarget);
            Assert.Null(skewed.connectedSnapTarget);
            Assert.Null(nearest.connectedSnapTarget);
        }

        [Fact]
        public void WithASingleRotationStepTheSnappedEndFacesTheSocket()
        {
            var (snap, grab, plug) = Part(new GameObject("Preview"));
            // With one rotation step on both targets the roll is not asserted; only the plug
            // facing against the socket is.
            plug.rotationSteps = 1;
            var socket = Socket("Socket", plug.transform.position + new Vector3(0.1f, 0, 0.1f), 10);
            socket.rotationSteps = 1;
            var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
            Player.Step(0.02f);

            grab.interactionManager.SelectEnter(hand, grab);
            grab.interactionManager.SelectExit(hand, grab);

            Assert.Same(socket, plug.connectedSnapTarget);
            Assert.True(Vector3.Angle(plug.transform.forward, -socket.transform.forward) < 0.01f);
        }
    }
}
