/*
 * Starts the app with the hall's animation links, so a housing fixture is tied to a separate
 * streamed model, and drives two machine displays against that pair. The flow visualization runs
 * its routes and switches the scene-wide override to transparent while it is on. Turning it off
 * puts the model's own material back. The highlight system steps through object groups with next
 * and previous buttons and colours a group's parts, the streamed model included. It draws each
 * label's line from the part's mesh centre. Route and InRoom are also used by other test classes.
 */
using System.Collections.Generic;
using Galdatec.RalbeTorNexus;
using IxsaRa.Behavior;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.UI;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Machine displays of the running app: flow visualization through a housing, component highlighting with labels.</summary>
    [Collection("Engine")]
    public class MachineDisplayTests : UiScene
    {
        /// <summary>
        /// A route with two control points 2 apart along x and one flow from point 0 to point 1 at
        /// speed 0.1; the front and back colours tell the two directions apart.
        /// </summary>
        internal static FlowBehavior Route(GameObject parent, string name, Color front, Color back)
        {
            var route = parent.Child(name);
            route.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Flow"));
            route.Child("CP0", Vector3.zero);
            route.Child("CP1", new Vector3(2, 0, 0));
            var info = new FlowBehavior.FlowInfo { startIndex = 0, endIndex = 1, speed = 0.1f, color = front };
            return route.AddComponent<FlowBehavior>().With("flows", new List<FlowBehavior.FlowInfo> { info }).With("frontColor", front).With("backColor", back);
        }

        /// <summary>
        /// Returns the first value of the route material's globalFlowPositions array; a change
        /// between frames shows the flow is moving.
        /// </summary>
        static float Marker(FlowBehavior flow)
        {
            var positions = new List<float>();
            flow.GetComponent<Renderer>().material.GetFloatArray("globalFlowPositions", positions);
            return positions[0];
        }

        [Fact]
        public void FlowVisualizationRunsTheActiveFlowsAndShowsTheHousingsModelTransparentMeanwhile()
        {
            using var host = new AppStartHost(animation: true); // the hall links the housing "Lead" to its streamed model "Follow"
            var housing = new GameObject("Lead");
            housing.AddComponent<Fixture>();
            var model = new GameObject("Follow");
            model.AddComponent<Fixture>();
            var nexus = model.AddComponent<RalbeTorNexusObject>(); // as the Nexus loader gives the streamed model
            nexus.SetMaterial(new Material(Shader.Find("Nexus/Default")) { color = Color.gray });
            host.EnterHall();
            Assert.True(host.Until(() => AnimationLinker.instance.GetLinkedNexusObject(housing) == model)); // the hall's animation links arrived
            MaterialOverrideSwitcher.instance._transparentOverrideMaterial.shader = Shader.Find("Nexus/Transparent"); // the scene's override material

            var root = SceneFields.InactiveRoot("FlowVisualization");
            var pump = Route(root, "PumpFlow", Color.blue, Color.cyan);
            var front = Route(root, "FrontFlow", Color.green, Color.yellow);
            var rear = Route(root, "RearFlow", Color.red, Color.magenta);
            rear.gameObject.SetActive(false); // a circuit not shown in this configuration
            var control = root.AddComponent<FlowVisualizationControl>();
            control.pumpFlowVisComponents = new[] { pump.gameObject };
            control.frontFlowVisComponents = new[] { front.gameObject };
            control.rearFlowVisComponents = new[] { rear.gameObject };
            control.occluders = new[] { housing };
            // Null-shader materials: only their identity matters here, checked against the
            // housing's MaterialStruct.
            control.default_mat = new Material((Shader)null);
            control.transparent_mat = new Material((Shader)null);
            root.SetActive(true);
            Frames(2);
            Assert.Same(control.transparent_mat, housing.GetComponent<MaterialStruct>().transparent);
            Assert.Equal(Color.cyan, pump.GetComponent<Renderer>().material.color); // the pump starts reversed

            var shown = new List<bool>();
            control.enableFlowVisEvent.AddListener(shown.Add);
            // Turning the display on raises enableFlowVisEvent with true, switches the override to
            // Transparent and replaces the model's grey.
            control.EnableFlowVisualization(true);
            Assert.Equal(MaterialOverrideSwitcher.OverrideType.Transparent, MaterialOverrideSwitcher.instance.GetActiveOverrideType());
            Assert.NotEqual(Color.gray, nexus.GetMaterial().color);
            control.SetPumpFlowVelocity(0.5f);
            // The pump started reversed, in its back colour cyan; one switch turns it forward to
            // blue.
            control.SwitchDirection();
            Assert.Equal((0.5f, Color.blue), (pump.GetFlowSpeed(), pump.GetComponent<Renderer>().material.color));
            float before = Marker(front);
            // Two steps of 0.1 s must move the front route's marker.
            Frames(2, 0.1f);
            Assert.NotEqual(before, Marker(front));

            control.EnableFlowVisualization(false);
            before = Marker(front);
            Frames(2, 0.1f);
            Assert.Equal(before, Marker(front)); // stopped
            Assert.Equal(Color.gray, nexus.GetMaterial().color); // the model's own material again
            // The listener recorded one call for each switch, on and then off.
            Assert.Equal(new[] { true, false }, shown);
            Assert.False(control.IsEnabled());
        }
            /// <summary>
            /// A label with a line, a button with an image, and a text; the highlight system
            /// colours the button's image and points the line.
            /// </summary>
            static GameObject Label(string name)
        {
            var label = Node(name);
            label.AddComponent<LineRenderer>();
            var button = Node("Button", label.transform);
            button.AddComponent<UnityEngine.UI.Image>();
            button.AddComponent<UnityEngine.UI.Button>();
            Node("Text (TMP)", label.transform).AddComponent<TMPro.TextMeshProUGUI>();
            return label;
        }

        /// <summary>
        /// Sets Link registration and the network name while the object is still inactive, so the
        /// settings are in place when it starts.
        /// </summary>
        internal static T InRoom<T>(GameObject go, string name) where T : NetworkObject
        {
            var n = go.AddComponent<T>();
            n.registrationMode = NetworkRegistrationMode.Link;
            n.networkName = name;
            return n;
        }

        [Fact]
        public void HighlightSystemStepsThroughGroupsColoursTheirPartsAndLabelsThemFromTheirMeshCentres()
        {
            using var host = new AppStartHost(animation: true); // the hall links the housing "Lead" to its streamed model "Follow"
            // A cube at (1,0,0): its mesh centre is (1,0,0), the line start checked below.
            var housing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            housing.name = "Lead";
            housing.transform.position = new Vector3(1, 0, 0);
            housing.AddComponent<Fixture>();
            var model = new GameObject("Follow");
            model.AddComponent<Fixture>();
            var nexus = model.AddComponent<RalbeTorNexusObject>();
            nexus.SetMaterial(new Material(Shader.Find("Nexus/Default")) { color = Color.gray });
            var gear = GameObject.CreatePrimitive(PrimitiveType.Cube);
            gear.name = "Gear";
            gear.transform.position = new Vector3(3, 0, 0);
            var gearMaterial = gear.GetComponent<MeshRenderer>().material;
            host.EnterHall();
            Assert.True(host.Until(() => AnimationLinker.instance.GetLinkedNexusObject(housing) == model)); // the hall's animation links arrived
            MaterialOverrideSwitcher.instance._colorOverrideMaterial.shader = Shader.Find("Nexus/Color"); // the scene's override material

            var controller = new GameObject("Controller"); // the name the click selection looks for
            controller.SetActive(false);
            var highlights = InRoom<HighlightSystem>(controller, "HighlightSystem");
            var menu = InRoom<VarioDriveMenuControl>(new GameObject("VarioDriveMenu"), "VarioDriveMenu");
            var next = Node("Next").AddComponent<UnityEngine.UI.Button>();
            var prev = Node("Prev").AddComponent<UnityEngine.UI.Button>();
            highlights.nextHighLight = next;
            highlights.prevHighLight = prev;
            highlights.SelectionLabelForAllHighlightOptions = true;
            highlights.velbevoRoot = new GameObject("VelbevoRoot");
            // Label places are offset by this root: resting (0,2,0) becomes (0,3,0) and
            // highlighted (0,3,0) becomes (0,4,0), as the later assertions expect.
            highlights.velbevoRoot.transform.position = new Vector3(0, 1, 0);
            highlights.label = Label("HitLabel");
            highlights.highlightedObjectText = highlights.label.GetComponentInChildren<TMPro.TMP_Text>();
            highlights.highlightMaterial = new Material((Shader)null) { color = Color.yellow };
            highlights.notTriggers = new List<GameObject>();
            highlights.varioDriveMenuControl = menu;
            highlights.buttonActiveColor = Color.green;
            highlights.objectGroups = new List<HighlightSystem.ObjectGroupStruct>
            {
                new HighlightSystem.ObjectGroupStruct { name = "Housing", objects = new List<GameObject> { housing }, labelUnhighlightedPos = new Vector3(0, 2, 0), labelPos = new Vector3(0, 3, 0), label = Label("HousingLabel") },
                new HighlightSystem.ObjectGroupStruct { name = "Gear", objects = new List<GameObject> { gear }, labelUnhighlightedPos = new Vector3(2, 2, 0), labelPos = new Vector3(2, 3, 0), label = Label("GearLabel") },
            };
            controller.SetActive(true);
            // Both objects are linked to the room; the test waits until each reports ready.
            Assert.True(host.Until(() => highlights.IsReady() && menu.IsReady()));
            Frames(1);
            var housingLabel = highlights.objectGroups[0].label;
            Assert.NotNull(model.GetComponent<HighlightHandle>()); // the streamed model is marked for picking
            var line = housingLabel.GetComponent<LineRenderer>();
            Assert.Equal((new Vector3(1, 0, 0), new Vector3(0, 3, 0)), (line.GetPosition(0), line.GetPosition(1))); // mesh centre -> resting place
            Assert.Equal("Housing", housingLabel.GetComponentInChildren<TMPro.TMP_Text>().text);

            housingLabel.transform.Find("Button").GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); // the housing's label
            Assert.Equal(0, highlights.GetHighlightedObjectIndex());
            Assert.Equal(Color.yellow, nexus.GetMaterial().GetColor("_Color")); // the streamed model is coloured
            Assert.Equal(Color.green, housingLabel.transform.Find("Button").GetComponent<UnityEngine.UI.Image>().color);
            // Twenty-five steps of 0.1 s give the label time to reach its highlighted place.
            Frames(25, 0.1f);
            Assert.Equal(new Vector3(0, 4, 0), housingLabel.transform.position); // moved out to its place while highlighted

            next.onClick.Invoke();
            Assert.Equal(Color.gray, nexus.GetMaterial().color); // the housing is released
            // Next moves from group 0 to group 1: the housing goes back to grey and the gear's
            // renderer takes the highlight material.
            Assert.Same(highlights.highlightMaterial, gear.GetComponent<MeshRenderer>().material);
            highlights.Highlight(model); // a click on the streamed housing picks the housing's group
            Assert.Equal(0, highlights.GetHighlightedObjectIndex());
            // Picking the housing's group releases the gear, which gets its earlier material back.
            Assert.Same(gearMaterial, gear.GetComponent<MeshRenderer>().material);
            highlights.Highlight(model); // a second click releases it
            Assert.Null(highlights.GetHighlightedObjectIndex());
            Assert.Equal(Color.gray, nexus.GetMaterial().color);
            prev.onClick.Invoke(); // from nothing back to the last group
            Assert.Equal(1, highlights.GetHighlightedObjectIndex());
            next.onClick.Invoke(); // and round to the first
            Assert.Equal(0, highlights.GetHighlightedObjectIndex());
        }
    }
}
