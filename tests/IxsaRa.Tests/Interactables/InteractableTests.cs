/*
 * Drives interactables through the XR interaction manager as a hand would, calling the hover and
 * select enter and exit methods directly rather than through physics. The tests cover feedback
 * objects switching between idle, hover, select and lock. They also cover the event aggregator
 * that folds several hands into first and last events, together with its debugger, the effect of
 * unregistering a hovering hand, a spawner that hands a new copy to the grabbing hand, and
 * line-based creation that spaces instances along a segment. Roots come from
 * SceneFields.InactiveRoot, are configured, activated and stepped once. Dispose removes listeners
 * on the static instanceAdded event, since they would otherwise reach later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxsaRa.Interactables;
using IxsaRa.Tests.Behavior;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using Xunit;

namespace IxsaRa.Tests.Interactables
{
    /// <summary>Interactables (006) driven through the XR Interaction Toolkit stand-in, as a hand would.</summary>
    [Collection("Engine")]
    public class InteractableTests : IDisposable
    {
        public InteractableTests() => Player.Reset();
        public void Dispose() { Player.Reset(); InteractorEventAggregator.instanceAdded.RemoveAllListeners(); }

        /// <summary>
        /// With worldPositionStays false, a parented hand sits at its parent's origin.
        /// </summary>
        static XRDirectInteractor Hand(string name, Transform parent = null)
        {
            var hand = new GameObject(name).AddComponent<XRDirectInteractor>();
            if (parent != null) hand.transform.SetParent(parent, false);
            return hand;
        }

        /// <summary>
        /// Markers are empty objects whose activeSelf the components under test switch on and off.
        /// </summary>
        static GameObject Marker(string name) => new GameObject(name);

        [Fact]
        public void HoverSelectAndLockSwitchTheFeedbackObjects()
        {
            // The root stays inactive until the feedback lists are filled, so the extension is
            // enabled with all four lists set.
            var root = SceneFields.InactiveRoot("Valve");
            var interactable = root.AddComponent<BaseInteractable>();
            var feedback = root.AddComponent<VisualFeedbackInteractableExtension>();
            GameObject idle = Marker("Idle"), hover = Marker("Hover"), select = Marker("Select"), locked = Marker("Locked");
            feedback.idleFeedbackGameObjects.Add(idle);
            feedback.hoverFeedbackGameObjects.Add(hover);
            feedback.selectFeedbackGameObjects.Add(select);
            feedback.lockFeedbackGameObjects.Add(locked);
            root.SetActive(true);
            Player.Step(0.02f);
            var hand = Hand("Hand");
            var manager = interactable.interactionManager;

            // Before any interaction only the idle object is shown.
            Assert.Equal((true, false, false), (idle.activeSelf, hover.activeSelf, select.activeSelf));
            manager.HoverEnter(hand, interactable);
            Assert.Equal((false, true, false), (idle.activeSelf, hover.activeSelf, select.activeSelf));
            manager.SelectEnter(hand, interactable);
            Assert.Equal((false, false, true), (idle.activeSelf, hover.activeSelf, select.activeSelf));   // select overrides hover
            Assert.True(interactable.GetNetworkState().isSelected);

            manager.SelectExit(hand, interactable);
            interactable.GetNetworkState().SetLocked(true);                   // local lock until the network is ready
            // With the lock set and no hover or select left, only the lock object is shown, idle
            // included off.
            manager.HoverExit(hand, interactable);
            Assert.True(interactable.GetNetworkState().isLocked);
            Assert.Equal((false, false, false, true), (idle.activeSelf, hover.activeSelf, select.activeSelf, locked.activeSelf));
        }

        [Fact]
        public void AggregatorReportsFirstAndLastEventsOverAllHandsAndTheDebuggerShowsThem()
        {
            var rig = SceneFields.InactiveRoot("Rig");
            // Both hands are children of the rig that holds the aggregator, and the rig is
            // activated only after all of them exist.
            var left = Hand("Left", rig.transform);
            var right = Hand("Right", rig.transform);
            var aggregator = rig.AddComponent<InteractorEventAggregator>();
            var events = new List<string>();
            aggregator.firstHoverEntered.AddListener(() => events.Add("hover+"));
            aggregator.lastHoverExited.AddListener(() => events.Add("hover-"));
            aggregator.firstSelectEntered.AddListener(() => events.Add("select+"));
            aggregator.lastSelectExited.AddListener(() => events.Add("select-"));
            aggregator.firstInteractionStarted.AddListener(() => events.Add("start"));
            aggregator.lastInteractionEnded.AddListener(() => events.Add("end"));
            var debugger = new GameObject("Debug").AddComponent<InteractorEventAggregatorDebugger>();
            debugger.idleObject = Marker("Idle"); debugger.hoverObject = Marker("Hover");
            debugger.selectObject = Marker("Select"); debugger.interactionObject = Marker("Interaction");
            rig.SetActive(true);
            Player.Step(0.02f);
            var box = new GameObject("Box").AddComponent<BaseInteractable>();
            var manager = box.interactionManager;

            manager.HoverEnter(left, box);
            manager.HoverEnter(right, box);                                   // second hand: no new event
            Assert.True(debugger.interactionObject.activeSelf && debugger.hoverObject.activeSelf && !debugger.idleObject.activeSelf);
            // Selection keeps the interaction going, so ending both hovers fires hover- but not
            // end.
            manager.SelectEnter(right, box);
            // The left hand's exit fires nothing, because the right hand still hovers. The right
            // hand's exit then fires hover-.
            manager.HoverExit(left, box);
            manager.HoverExit(right, box);
            // The last selection ending fires select-, and with no hover or select left, end
            // follows.
            manager.SelectExit(right, box);

            Assert.Equal(new[] { "start", "hover+", "select+", "hover-", "select-", "end" }, events);
            Assert.True(debugger.idleObject.activeSelf && !debugger.interactionObject.activeSelf && !debugger.selectObject.activeSelf);
        }

        [Fact]
        public void UnregisteringTheLastHoveringHandEndsTheInteraction()
        {
            var rig = SceneFields.InactiveRoot("Rig");
            var hand = Hand("Hand", rig.transform);
            var aggregator = rig.AddComponent<InteractorEventAggregator>();
            var events = new List<string>();
            aggregator.lastHoverExited.AddListener(() => events.Add("hover-"));
            aggregator.lastInteractionEnded.AddListener(() => events.Add("end"));
            rig.SetActive(true);
            Player.Step(0.02f);
            var box = new GameObject("Box").AddComponent<BaseInteractable>();
            box.interactionManager.HoverEnter(hand, box);

            // Unregistering a hand that still hovers fires the same last-hover and end events as
            // an exit would.
            aggregator.Unregister(hand);

            Assert.Equal(new[] { "hover-", "end" }, events);
        }

        [Fact]
        public void GrabbingTheSpawnerHandsANewCopyToTheSameHand()
        {
            // The template is a live scene object named Tool, so the final count of 2 is the
            // template plus exactly one copy.
            var template = new GameObject("Tool");
            template.AddComponent<BaseInteractable>();
            var root = SceneFields.InactiveRoot("Dispenser");
            var spawner = root.AddComponent<ObjectDuplicateInteractable>();
            spawner.objectToSpawn = template;
            // Child makes a Spout child at (0, 1, 0), and the copy appears at that position.
            spawner.spawnTransform = root.Child("Spout", new Vector3(0, 1, 0)).transform;
            var held = Marker("HeldFeedback");
            spawner.selectFeedbackObjects.Add(held);
            root.SetActive(true);
            Player.Step(0.02f);
            var hand = Hand("Hand");

            spawner.interactionManager.SelectEnter(hand, spawner);

            // Single fails unless the hand holds exactly one interactable besides the spawner,
            // which is the copy.
            var copy = hand.interactablesSelected.OfType<BaseInteractable>().Single(i => i != spawner);
            Assert.NotSame(template, copy.gameObject);
            Assert.Equal(new Vector3(0, 1, 0), copy.transform.position);
            Assert.True(copy.isSelected && copy.GetNetworkState().isSelected);
            Assert.True(held.activeSelf);
            // The feedback follows the spawner's own selection: it is shown while held and hidden
            // on exit.
            spawner.interactionManager.SelectExit(hand, spawner);
            Assert.False(held.activeSelf);
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<BaseInteractable>(FindObjectsSortMode.None).Count(b => b.name.StartsWith("Tool")));
        }

        [Fact]
        public void LineCreationFillsTheLineAndRebuildsWhenItShrinks()
        {
            var root = SceneFields.InactiveRoot("Fence");
            var creation = root.AddComponent<LineBasedObjectCreation>();
            creation.prefab = new GameObject("Post");
            // The parent sits at x = 5 while the posts lie between start and end at x = 0 and 3.2,
            // so their world positions do not follow the parent.
            creation.parent = root.Child("Posts", new Vector3(5, 0, 0)).transform;
            creation.start = root.Child("Start").transform;
            creation.end = root.Child("End", new Vector3(3.2f, 0, 0)).transform;
            int destroyed = 0;
            // Counts each instance reported before destruction, which shows how many were torn
            // down on a rebuild.
            creation.objectAboutToBeDestroyed.AddListener(_ => destroyed++);
            root.SetActive(true);
            Player.Step(0.02f);

            // ceil((3.2 - 2 x 0.05) / 1) = 4 posts, the 0.2 left over split between both ends
            Assert.Equal(new[] { 0.1f, 1.1f, 2.1f, 3.1f }, creation.instances.Select(i => (float)Math.Round(i.transform.position.x, 4)));
            Assert.All(creation.instances, i => Assert.Same(creation.parent, i.transform.parent));

            // With the end at 0.5, ceil((0.5 - 2 x 0.05) / 1) = 1, so the rebuild destroys all
            // four posts and leaves one.
            creation.end.localPosition = new Vector3(0.5f, 0, 0);
            Player.Step(0.02f);
            Assert.Equal(4, destroyed);
            Assert.Equal(new Vector3(5, 0, 0), creation.instances.Single().transform.position);   // a single post sits at the parent
        }
    }
}
