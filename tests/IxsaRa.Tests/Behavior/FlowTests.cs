/*
 * Tests for flow nodes, connections, levers and flow visualization, each built from GameObjects
 * under a root that stays inactive while its fields are set. Components get their serialized
 * fields through With and are activated together, and Player.Step then advances simulated time.
 * Checks cover node values, debug text and colour, the lever's mapping from angle to capacity, the
 * arrays FlowBehavior writes to its material, and FlowControl's speed.
 */
using System;
using System.Collections.Generic;
using IxsaRa.Behavior;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.Behavior
{
    /// <summary>Flow network, levers and flow visualization (003), built as a scene holds them.</summary>
    [Collection("Engine")]
    public class FlowTests : IDisposable
    {
        /// <summary>
        /// Player is reset before and after each test, so stepped time and input do not leak
        /// between tests.
        /// </summary>
        public FlowTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        /// <summary>
        /// Adds the node type to a new named child and sets its start amount and parameter before
        /// the root is activated.
        /// </summary>
        static T Node<T>(GameObject root, string name, float start, Vector3 parameter) where T : FlowNode
            => root.Child(name).AddComponent<T>().With("startValue", start).With("startParameter", parameter);

        /// <summary>
        /// The child is named "Left-Right" from the two nodes' names. Area defaults to 1, which
        /// limits the connection's capacity.
        /// </summary>
        static FlowConnection Connect(GameObject root, FlowNode left, FlowNode right, float area = 1)
            => root.Child(left.name + "-" + right.name).AddComponent<FlowConnection>().With("leftNode", left).With("rightNode", right).With("area", area);

        /// <summary>
        /// Adds a Text on a "Label" child and a FlowNetworkDebug beside the component. The test
        /// then reads what the debug writes, the value being shown only when showValue is set.
        /// </summary>
        static Text DebugText(Component on, bool showValue = false)
        {
            var text = on.gameObject.Child("Label").AddComponent<Text>();
            on.gameObject.AddComponent<FlowNetworkDebug>().With("showValue", showValue);
            return text;
        }

        [Fact]
        public void FixedStepMovesFluidDownhillAndDebugShowsDirectionAmountAndColour()
        {
            // The root is created inactive, so every field is in place before the components wake
            // on SetActive(true).
            var root = SceneFields.InactiveRoot("Network");
            var a = Node<FlowNode>(root, "A", 10, new Vector3(1, 0, 0));
            var b = Node<FlowNode>(root, "B", 0, Vector3.zero);
            var ab = Connect(root, a, b);
            var arrow = DebugText(ab);
            var amountText = DebugText(b);
            var lamp = b.gameObject.AddComponent<MeshRenderer>();
            lamp.sharedMaterial = new Material(Shader.Find("Unlit/Color"));
            root.AddComponent<FlowNetwork>().With("simulationActive", true);
            root.SetActive(true);

            Player.Step(0.02f);

            // capacity min(area 1, half the difference 5) = 1 per second, times the 0.02 s step
            Assert.Equal(9.98f, a.GetRawValue(), 4);
            // B gains exactly the 0.02 that A lost.
            Assert.Equal(0.02f, b.GetRawValue(), 4);
            // The arrow points from A, the left node, toward B.
            Assert.Equal("->", arrow.text);
            Assert.Equal("0.02", amountText.text);
            // The lamp turns red, matching A's start parameter (1,0,0), since B held no fluid
            // before this step.
            Assert.Equal(new Color(1, 0, 0), lamp.material.color);
        }

        [Fact]
        public void ClosedNetworkConservesFluidAndLevelsOut()
        {
            var root = SceneFields.InactiveRoot("Network");
            var a = Node<FlowNode>(root, "A", 9, Vector3.one);
            var b = Node<FlowNode>(root, "B", 0, Vector3.zero);
            var c = Node<FlowNode>(root, "C", 3, Vector3.zero);
            Connect(root, a, b, 50);
            Connect(root, b, c, 50);
            Connect(root, a, c, 50);
            root.AddComponent<FlowNetwork>().With("simulationActive", true);
            root.SetActive(true);

            // 400 steps of 0.02 s make 8 simulated seconds. With area 50 on each connection, that
            // is enough to level out.
            for (int i = 0; i < 400; i++) Player.Step(0.02f);

            // The start amounts 9 + 0 + 3 = 12 must be conserved, which settles at 4 in each of
            // the three nodes.
            Assert.Equal(12f, a.GetRawValue() + b.GetRawValue() + c.GetRawValue(), 3);
            Assert.Equal(4f, b.GetRawValue(), 1);
            Assert.Equal(4f, c.GetRawValue(), 1);
        }

        [Fact]
        public void SourceRefillsDrainSwallowsFilterReducesParameterAndStorageReportsFill()
        {
            var root = SceneFields.InactiveRoot("Network");
            var fresh = new Vector3(0.8f, 0.2f, 0.5f);
            // The source starts at 5 with the fresh parameter and is expected to stay at 5 while
            // it feeds two connections.
            var source = Node<SourceNode>(root, "Source", 5, fresh).With("sourceParameter", fresh);
            var filter = Node<FilterNode>(root, "Filter", 0, Vector3.zero).With("filterParameter", new Vector3(0.3f, 0.3f, 0.3f));
            var drain = Node<DrainNode>(root, "Drain", 0, Vector3.zero);
            var tank = Node<StorageNode>(root, "Tank", 0, Vector3.zero).With("limit", 10f);
            // leftToRight lets the source only push outward, into the filter and the tank.
            Connect(root, source, filter).With("direction", FlowConnection.flowDirection.leftToRight);
            Connect(root, source, tank).With("direction", FlowConnection.flowDirection.leftToRight);
            Connect(root, filter, drain);
            // simulationActive is not set here, so the network starts switched off.
            var network = root.AddComponent<FlowNetwork>();
            Vector3 filtered = Vector3.zero;
            filter.parameterChanged.AddListener(p => filtered = p);
            float fill = 0;
            tank.relativeAmountChanged.AddListener(f => fill = f);
            root.SetActive(true);

            Player.Step(0.02f);
            Assert.Equal(0f, filter.GetRawValue());        // simulation is off until switched on
            network.SetNetworkSimulationActive(true);
            for (int i = 0; i < 10; i++) Player.Step(0.02f);

            Assert.Equal(5f, source.GetRawValue());
            Assert.Equal(0f, drain.GetRawValue());
            // The fresh parameter minus the filter's 0.3, floored at 0: (0.8-0.3, 0.2-0.3→0,
            // 0.5-0.3) = (0.5, 0, 0.2).
            Assert.Equal(0.5f, filtered.x, 4);
            Assert.Equal(0f, filtered.y, 4);
            Assert.Equal(0.2f, filtered.z, 4);
            // The reported fill is the stored amount over the limit of 10.
            Assert.Equal(tank.GetStorageValue() / 10f, fill, 5);
            Assert.True(fill > 0);
        }

        [Fact]
        public void LeverValueFollowsAngleDrivesCapacityWithDeadZonesAndAnimatesBack()
        {
            var root = SceneFields.InactiveRoot("Valve");
            var handle = root.Child("Handle");
            // The lever maps rotation about the z axis from 0 to 90 degrees onto a value from 0 to
            // 1.
            var lever = root.AddComponent<LeverBehavior>().With("leverObj", handle).With("leverAxis", Vector3.forward).With("minAngle", 0f).With("maxAngle", 90f);
            var a = Node<FlowNode>(root, "A", 1, Vector3.zero);
            var b = Node<FlowNode>(root, "B", 0, Vector3.zero);
            var pipe = Connect(root, a, b, 2);
            pipe.gameObject.AddComponent<FlowConnectionControl>().With("lever", lever);
            var values = new List<float>();
            lever.leverValueChanged.AddListener(values.Add);
            root.SetActive(true);

            handle.transform.localEulerAngles = new Vector3(0, 0, 45);
            Player.Step(0.02f);
            // 45 of 90 degrees gives 0.5.
            Assert.Equal(0.5f, lever.GetLeverValue(), 4);
            Assert.Equal(1f, pipe.GetCapacity(), 3);              // area 2 x (0.5-0.03)/0.94

            // 1.8/90 = 0.02, below the 0.03 edge that the capacity check implies.
            handle.transform.localEulerAngles = new Vector3(0, 0, 1.8f);   // 0.02: inside the closed dead zone
            Player.Step(0.02f);
            Assert.Equal(0f, pipe.GetCapacity());
            // 88.2/90 = 0.98, above 0.97, so the pipe's full area of 2 applies.
            handle.transform.localEulerAngles = new Vector3(0, 0, 88.2f);  // 0.98: inside the open dead zone
            Player.Step(0.02f);
            Assert.Equal(2f, pipe.GetCapacity());
            handle.transform.localEulerAngles = new Vector3(0, 0, 350);    // -10 wraps below the range: snaps to 0
            Player.Step(0.02f);
            Assert.Equal(0f, lever.GetLeverValue());

            lever.SetLeverAnimation(true);
            // With animation on, setting the value moves the handle to 0.25 × 90 = 22.5 degrees at
            // once and notifies the listener.
            lever.SetLeverValue(0.25f);
            Assert.Equal(22.5f, handle.transform.localEulerAngles.z, 3);
            Assert.Equal(0.25f, values[values.Count - 1]);
        }

        /// <summary>
        /// Builds a route whose children CP0, CP1 and so on are its control points, with one flow
        /// from the first point to the last at speed 0.1. The material uses the "Flow" shader that
        /// the tests read back.
        /// </summary>
        static FlowBehavior Route(GameObject parent, params Vector3[] points)
        {
            var route = parent.Child("Route");
            var renderer = route.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Flow"));
            for (int i = 0; i < points.Length; i++) route.Child("CP" + i, points[i]);
            var info = new FlowBehavior.FlowInfo { startIndex = 0, endIndex = points.Length - 1, speed = 0.1f, color = Color.blue };
            return route.AddComponent<FlowBehavior>().With("flows", new List<FlowBehavior.FlowInfo> { info });
        }

        [Fact]
        public void FlowBehaviorPushesNormalizedRouteAndMovingMarkersToTheMaterial()
        {
            var root = SceneFields.InactiveRoot("Pipe");
            // The points lie at x = 0, 1, 2 and 4. Their running lengths over the total of 4 give
            // 0, 0.25, 0.5 and 1.
            var flow = Route(root, Vector3.zero, new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(4, 0, 0));
            // The tagged CP1 still appears in both the normalized list and control_points.
            flow.transform.GetChild(1).gameObject.tag = "DummyCP";
            root.SetActive(true);

            Player.Step(0.25f);
            var mat = flow.GetComponent<Renderer>().material;
            var normalized = new List<float>();
            mat.GetFloatArray("normalized_control_points", normalized);
            Assert.Equal(new[] { 0f, 0.25f, 0.5f, 1f }, normalized);
            var points = new List<Vector4>();
            mat.GetVectorArray("control_points", points);
            Assert.Equal(new Vector4(1, 0, 0, 1), points[1]);
            Assert.Equal(4, mat.GetInt("numberOfControlPoints"));
            var positions = new List<float>();
            mat.GetFloatArray("globalFlowPositions", positions);
            Assert.Equal(0.025f, positions[0], 4);                // 0.25 s x speed 0.1

            flow.UpdateFlowSpeedFactor(0.5f);
            flow.SwitchFlowDirection();                             // now runs 1 -> 0
            Player.Step(0.25f);
            mat.GetFloatArray("globalFlowPositions", positions);
            Assert.Equal(0.0125f, positions[0], 4);               // back by 0.25 s x 0.1 x factor 0.5
        }

        [Fact]
        public void FlowControlTakesTheSmallestOfLeversAndUpstreamAndKeysToggleTheFlow()
        {
            var root = SceneFields.InactiveRoot("Plant");
            // Each lever gets its value from its input field.
            var inLever = root.Child("In").AddComponent<LeverBehavior>().With("leverInputValue", 0.8f);
            var outLever = root.Child("Out").AddComponent<LeverBehavior>().With("leverInputValue", 0.6f);
            var upstreamFlow = Route(root.Child("Up"), Vector3.zero, Vector3.one);
            var upstream = upstreamFlow.gameObject.AddComponent<FlowControl>().With("flowScript", upstreamFlow).With("flowInLever", outLever);
            var flow = Route(root.Child("Down"), Vector3.zero, Vector3.one);
            // The downstream control takes both its own lever and the upstream control, so its
            // speed is the smallest of them: min(0.8, 0.6) = 0.6, and later 0.3 and 0.1.
            var control = flow.gameObject.AddComponent<FlowControl>().With("flowScript", flow).With("flowInLever", inLever).With("flowInput", upstream);
            root.SetActive(true);
            // Two steps pass before the speed is read.
            Player.Step(0.02f);
            Player.Step(0.02f);

            Assert.Equal(0.6f, control.GetSpeed(), 4);
            outLever.SetLeverValue(0.3f);
            Assert.Equal(0.3f, control.GetSpeed(), 4);
            inLever.SetLeverValue(0.1f);
            Assert.Equal(0.1f, control.GetSpeed(), 4);

            var positions = new List<float>();
            var mat = flow.GetComponent<Renderer>().material;
            mat.GetFloatArray("globalFlowPositions", positions);
            float before = positions[0];
            Player.Step(0.25f);
            mat.GetFloatArray("globalFlowPositions", positions);
            Assert.Equal(0.0025f, positions[0] - before, 4);      // 0.25 s x speed 0.1 x factor 0.1

            LegacyInput.PressKey(KeyCode.F);                        // F switches the flow on (it already runs) ...
            Player.Step(0.25f);
            LegacyInput.PressKey(KeyCode.F);                        // ... and off again: the markers stop
            Player.Step(0.25f);
            // Once the flow is off, a further step leaves the marker position unchanged.
            mat.GetFloatArray("globalFlowPositions", positions);
            before = positions[0];
            Player.Step(0.25f);
            mat.GetFloatArray("globalFlowPositions", positions);
            Assert.Equal(before, positions[0]);
        }
    }
}
