/*
 * Checks on a hand-built headset rig that the scene's interaction mode turns the right-hand direct
 * interactor on and off. It also checks that a grab with that hand clears the navigation steering
 * flag and makes the ray visualization take the line's shape while the LineRenderer's own width
 * drops to 0. Dispose also clears listeners left on the aggregator's static instanceAdded event,
 * so they cannot reach later tests.
 */
using IxsaRa.Core;
using IxsaRa.Interactables;
using IxsaRa.Navigation;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.UI;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Scene interaction settings on the headset rig: the scene's mode switches the hands, a grab pauses steering and takes over the ray.</summary>
    [Collection("Engine")]
    public class InteractionSettingsTests : UiScene
    {
        public override void Dispose() { base.Dispose(); InteractorEventAggregator.instanceAdded.RemoveAllListeners(); }

        [Fact]
        public void SceneModeEnablesTheHandsAndAGrabPausesSteeringAndDrawsTheRayItself()
        {
            new GameObject("InteractionSettings").AddComponent<InteractionSettings>(); // app default: tool based
            var rig = SceneFields.InactiveRoot("XRRig");
            var navigation = rig.AddComponent<NavigationTrackedControllerHMD>();
            navigation.enabled = false; // steering flag only; no controllers here
            var interaction = rig.Child("Interaction");
            var aggregator = interaction.AddComponent<InteractorEventAggregator>();
            interaction.AddComponent<InteractorNavigationConnector>();
            var hand = interaction.Child("RightHand").AddComponent<XRDirectInteractor>();
            var line = hand.gameObject.AddComponent<LineRenderer>();
            line.startColor = Color.cyan;
            line.positionCount = 2;
            // The line runs from the origin to (0,0,3); the ray visualization reports this end
            // point while the grab lasts.
            line.SetPosition(1, new Vector3(0, 0, 3));
            var ray = hand.gameObject.AddComponent<RayPointerVisualization>();
            hand.gameObject.AddComponent<InteractorRayDistribution>();
            rig.SetActive(true);
            Frames(1);
            Assert.False(hand.enabled); // tool based: the tools have the hands
            Assert.False(ray.visible);

            // Adding scene settings in Interactables mode turns the hands on after one frame;
            // destroying them later restores the app default.
            var scene = new GameObject("SceneSettings").AddComponent<LocalSceneInteractionSettings>();
            scene.interactionMode = InteractionSettings.InteractionMode.Interactables;
            Frames(1);
            Assert.True(hand.enabled);

            var box = new GameObject("Box").AddComponent<BaseInteractable>();
            // The grab is raised directly through the interaction manager, with no controller
            // input.
            box.interactionManager.SelectEnter(hand, box);
            Frames(1);
            Assert.False(navigation.steeringSupportFlag);
            Assert.Equal((true, Color.cyan, 0f, new Vector3(0, 0, 3)), (ray.visible, ray.rayColor, line.startWidth, ray.rayEnd));
            box.interactionManager.SelectExit(hand, box);
            // Select exit restores steering at once, without a frame step.
            Assert.True(navigation.steeringSupportFlag);
            Assert.Equal((false, 0.005f), (ray.visible, line.startWidth));

            Object.Destroy(scene.gameObject); // leaving the scene: back to tool based
            Frames(1);
            Assert.False(hand.enabled);
        }
    }
}
