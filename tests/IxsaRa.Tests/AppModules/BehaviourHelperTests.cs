/*
 * Tests of two scene behaviour helpers, each built on an inactive object whose fields are filled
 * with StartScene.Set before activation and a single Player.Step. The lever test checks that
 * LeverBehavior and LeverDragInteraction rename the handle, give it a networked DragHandle and a
 * ray interactable with a rotation range on one axis only, and tint it. The flow test runs without
 * an app host and checks that WaterLabFlowControl passes a reverseFlow request on to FlowBehavior,
 * which changes the colour from the front colour to the back colour.
 */
using IxsaRa.Behavior;
using IxsaRa.Core;
using IxsaRa.Example;
using IxsaRa.Tests.AppStart;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class BehaviourHelperTests
    {
        [Fact]
        public void LeverGetsANetworkedDragHandleLimitedToItsAxisRangeAndIsTinted()
        {
            using var host = new AppStartHost();
            // The lever test needs the lobby reached, so it waits for it before building the
            // lever.
            host.Build();
            Assert.True(host.Until(host.InLobby));

            // Inactive so every field is set before the behaviours start.
            var lever = new GameObject("Valve"); lever.SetActive(false);
            var handle = GameObject.CreatePrimitive(PrimitiveType.Cube); handle.transform.SetParent(lever.transform);
            var behaviour = lever.AddComponent<LeverBehavior>();
            StartScene.Set(behaviour, "leverObj", handle);
            StartScene.Set(behaviour, "leverAxis", Vector3.right);
            // The angles are given high first; the interactable's X range comes back ordered as
            // (-30, 45).
            StartScene.Set(behaviour, "minAngle", 45f);
            StartScene.Set(behaviour, "maxAngle", -30f);
            var drag = lever.AddComponent<LeverDragInteraction>();
            StartScene.Set(drag, "interactableColor", Color.green);
            lever.SetActive(true);
            // One step runs the behaviours' start-up.
            Player.Step(AppStartHost.Dt);

            // The handle is renamed to its parent's name plus the field name, and the network name
            // adds a further suffix.
            Assert.Equal("Valve_leverObj", handle.name);
            Assert.Equal("Valve_leverObj_NTLO", handle.GetComponent<DragHandle>().networkName);
            var interactable = handle.GetComponent<IxsaRaRayInteractable>();
            Assert.Equal(new Vector2(-30, 45), interactable.constRX);
            // A zero Y range keeps the lever from turning on any other axis.
            Assert.Equal(Vector2.zero, interactable.constRY);
            Assert.Null(interactable.constTX); // no translation range: the lever only turns
            Assert.True(interactable.useObjectOriginAsRotationCenter);
            Assert.NotNull(handle.GetComponent<DragTrigger>());
            Assert.Equal(Color.green, handle.GetComponent<Renderer>().material.color);
        }

        [Fact]
        public void WaterLabFlowControlForwardsAReversalOnce()
        {
            // No host is built here, so the player is reset before and after the test so that no
            // state is carried into other tests.
            Player.Reset();
            var flow = GameObject.CreatePrimitive(PrimitiveType.Cube); flow.SetActive(false);
            var behaviour = flow.AddComponent<FlowBehavior>();
            StartScene.Set(behaviour, "frontColor", Color.blue);
            StartScene.Set(behaviour, "backColor", Color.red);
            StartScene.Set(behaviour, "flows", new System.Collections.Generic.List<FlowBehavior.FlowInfo>()); // the route as a scene sets it
            new GameObject("CP0").transform.SetParent(flow.transform);
            new GameObject("CP1").transform.SetParent(flow.transform);
            // The second child sits one unit above the first.
            flow.transform.GetChild(1).localPosition = Vector3.up;
            var control = flow.AddComponent<WaterLabFlowControl>();
            StartScene.Set(control, "flowScript", behaviour);
            flow.SetActive(true);
            Player.Step(0.02f);
            // Before any reversal the flow shows the front colour.
            Assert.Equal(Color.blue, flow.GetComponent<Renderer>().material.color);

            // After the reverse request, two steps pass before the back colour is checked.
            StartScene.Set(control, "reverseFlow", true);
            Player.Step(0.02f);
            Player.Step(0.02f);
            Assert.Equal(Color.red, flow.GetComponent<Renderer>().material.color);
            Player.Reset();
        }
    }
}
