/*
 * Assembles the milling visualizer, the microscope panel, the tool fields and the typed list views
 * from named fixtures, networked UI texts and row prefabs, with the connection offline. It then
 * checks what they write after a few frames. The milling test follows fixture positions through to
 * shader properties and the microscope scroll position; the list tests check the rows built from
 * data and the click handling of a row.
 */
using System.Collections.Generic;
using IxsaRa.GLoD;
using IxsaRa.POI;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.UI;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The IL600 milling view, tool data and the typed list views, placed as their scenes hold them (no room).</summary>
    [Collection("Engine")]
    public class MillingAndListTests : UiScene
    {
        public MillingAndListTests() { AppFeatures.Offline.Connection(); }

        /// <summary>
        /// Places a named GameObject with a Fixture at a world position.
        /// </summary>
        static GameObject FixtureAt(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<Fixture>();
            return go;
        }

        /// <summary>A networked text (UIText) with its label; in a prefab it stays asleep until instantiated.</summary>
        static UIText Text(string name, Transform parent = null, bool fixture = false)
        {
            var go = Node(name, parent);
            go.SetActive(false);
            Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            if (fixture) go.AddComponent<Fixture>();
            // The UIText is added while its node is inactive, so its Label child already exists
            // when it wakes.
            var text = Offline(go.AddComponent<UIText>());
            go.SetActive(true); // wakes unless it sits in a prefab
            return text;
        }

        /// <summary>A list view with its scroll rect and slot, and the row prefab it instantiates.</summary>
        static T ListView<T>(string name, GameObject entryPrefab) where T : NetworkObject
        {
            var go = Node(name);
            go.SetActive(false);
            go.AddComponent<ScrollRect>();
            // The view is taken offline and given its slot and row prefab but returned inactive,
            // so the caller can add more before activating it.
            var view = Offline(go.AddComponent<T>());
            Set(view, "slot", Node("Content", go.transform));
            Set(view, "entryPrefab", entryPrefab);
            return view;
        }

        [Fact]
        public void MillingDrivesTheShaderFromTheTipAndTheMicroscopeFollowsIt()
        {
            GameObject part = FixtureAt("EFT_Part", Vector3.zero);
            part.AddComponent<GLoDObject>();
            GameObject node = part.Child("EFT_IL600_0");
            var mesh = node.Child("EFT_IL600_0_mesh").AddComponent<MeshRenderer>();
            mesh.sharedMaterial = new Material((Shader)null);
            mesh.sharedMaterial.SetInt("objectId", 5);
            var milling = new Material((Shader)null);
            milling.SetColor("_MarkerColor", Color.red);
            milling.SetColor("_Color", Color.gray);
            FixtureAt("Spindle", new Vector3(0.01f, 0, -0.001f)); // 1 mm below the reference plane, 10 mm out
            // The pen starts 1 m away, so nothing counts as marked until it moves.
            GameObject pen = FixtureAt("Pen", new Vector3(1, 0, 0));
            FixtureAt("MeasurementCamera", new Vector3(0, 0.005f, 0));

            // The visualizer is configured while inactive, by fixture names and sizes: a 2 mm cut,
            // a 5 mm marking distance, a 0.5 mm error depth and a 20 mm error radius.
            GameObject visGo = SceneFields.InactiveRoot("MillingVisualizer");
            var vis = Offline(visGo.AddComponent<MillingVisualizer>());
            Set(vis, "millingMaterial", milling);
            Set(vis, "thickness", 0.002f);
            Set(vis, "markingDistance", 0.005f);
            Set(vis, "errorDepth", 0.0005f);
            Set(vis, "errorRadius", 0.02f);
            Set(vis, "millingObjectFixtureName", "EFT_Part");
            Set(vis, "tipObjectFixtureName", "Spindle");
            Set(vis, "markerObjectFixtureName", "Pen");
            Set(vis, "cameraObjectFixtureName", "MeasurementCamera");
            visGo.SetActive(true);

            // the microscope panel: a masked image in a scroll view
            GameObject scope = SceneFields.InactiveRoot("Microscope");
            GameObject view = Node("View", scope.transform);
            var scroll = Node("Scroll", view.transform).AddComponent<ScrollRect>();
            scroll.content = Node("Content", scroll.transform).GetComponent<RectTransform>();
            var masked = Offline(view.AddComponent<UIMaskedImage>());
            masked.image = Node("Image", scroll.content).AddComponent<Image>();
            var microscope = scope.AddComponent<MicroscopeViewManager>();
            microscope.imagesUrl.AddRange(new[] { "Microscope_XZ", "Microscope_YZ" });
            scope.SetActive(true);
            Frames(3);

            vis.TakeOwnership(); // this client holds the milling state
            part.GetComponent<GLoDObject>().onLoaded.Invoke(node); // the streamed node arrives
            Frames(3);
            // The material read back from the mesh is expected to keep objectId 5 and to carry the
            // Intersection render tag.
            Material mat = mesh.sharedMaterial;
            Assert.Equal(5, mat.GetInt("objectId"));
            Assert.Equal("Intersection", mat.GetTag("RenderType", false));
            Assert.Equal(0f, mat.GetFloat("_OuterRadius")); // not marked yet: nothing is cut
            Assert.Equal(Color.gray, mat.GetColor("_MarkerColor"));
            Assert.Equal(1f, mat.GetFloat("_Error")); // the tip is deep enough and within the error radius

            pen.transform.position = new Vector3(0.001f, 0, 0); // the pen marks the reference point
            Frames(2);
            Assert.Equal(Color.red, mat.GetColor("_MarkerColor"));
            // The cut ring lies at the tip's 10 mm distance, plus and minus half the 2 mm
            // thickness: 0.009 to 0.011.
            Assert.Equal(0.009f, mat.GetFloat("_InnerRadius"), 5);
            Assert.Equal(0.011f, mat.GetFloat("_OuterRadius"), 5);
            // The expected tip vector has -0.01 in x and the 1 mm depth as a positive second
            // component.
            Assert.Equal(new Vector4(-0.01f, 0.001f, 0, 0), mat.GetVector("_TipPosition"));
            Assert.Equal(0f, mat.GetFloat("_TipStrength"));

            // the microscope scrolls by the tip's offset from the camera tip: 5 mm per unit around 0.5
            Assert.Equal(2.5f, scroll.normalizedPosition.x, 4);
            // x = 0.5 + 0.01 / 0.005 = 2.5 from the tip's 10 mm out, and y = 0.5 - 0.001 / 0.005 =
            // 0.3 from its 1 mm depth.
            Assert.Equal(0.3f, scroll.normalizedPosition.y, 4);
            microscope.ChangeViewedImage(MicroscopeViewManager.ViewedPlane.YZ);
            Frames(1);
            Assert.Equal(-1.5f, scroll.normalizedPosition.x, 4);
            Assert.Equal("Images/Microscope_YZ", masked.GetPropertyValueAsString("imageAssetPath"));
        }

        [Fact]
        public void ToolButtonWritesWholeRandomNumbersIntoTheSelectedToolFields()
        {
            var fields = new List<UIText>();
            // Each selected-tool field is a UIText with a Fixture, under the name the scene uses.
            foreach (var name in new[] { "SelectedTool_Radius", "SelectedTool_X", "SelectedTool_Y", "SelectedTool_Z" })
                fields.Add(Text(name, null, fixture: true));
            GameObject go = SceneFields.InactiveRoot("RandomTool");
            var button = go.AddComponent<Button>();
            go.AddComponent<SetValuesToTool>();
            go.SetActive(true);
            Frames(2);

            // One click must put a whole number from 0 to 100 into each of the four fields;
            // int.Parse fails the test on anything else.
            button.onClick.Invoke();
            foreach (UIText field in fields)
                Assert.InRange(int.Parse(field.GetText()), 0, 100);
        }

        [Fact]
        public void PositionListShowsTheMachinesCurrentAndTargetPositionInMicrometres()
        {
            foreach (var (name, min, max) in new[] { ("Restmontage_X_Schlitten_IL600_Behavior", 0f, 0.5f), ("Montage_Abdeckung_Y-Achse_IL600_Behavior", -0.5f, 0.5f), ("Restmontage_stehend_Y-Schlitten_Behavior", -0.5f, 0.5f) })
                FixtureAt(name, Vector3.zero).AddComponent<IxsaRa.Behavior.TranslationControl>().With("minLimit", min).With("maxLimit", max);
            GameObject row = Prefab("PositionRow");
            row.AddComponent<Image>();
            row.AddComponent<Button>();
            // The row holds three UIText fields; inside the prefab they stay asleep until the list
            // instantiates rows.
            foreach (var axis in new[] { "Input_X", "Input_Y", "Input_Z" }) Text(axis, row.transform);
            row.AddComponent<PositionListEntry>();
            var list = ListView<PositionListView>("ListView_TooltippPoseInfo", row);
            list.gameObject.AddComponent<Fixture>();
            list.gameObject.SetActive(true);
            GameObject machine = SceneFields.InactiveRoot("IL600");
            var movement = AppFeatures.Offline.Local(machine.AddComponent<MachineMovement>(), "MachineMovement");
            machine.SetActive(true);
            var axes = IxsaRa.StateMachines.NetworkStatefulEntity.Create("ManualMovementAxis"); // as MachineStates hands them over
            movement.SetManualMovementAxisStates(new IxsaRa.StateMachines.State(axes, "None", true), new IxsaRa.StateMachines.State(axes, "X"),
                new IxsaRa.StateMachines.State(axes, "Y"), new IxsaRa.StateMachines.State(axes, "Z"), null);
            Frames(2);

            // Setting x to 0.125 fills both rows; the first entry scales it by 1000 to 125, which
            // the fields show with four decimals.
            movement.SetAbsoluteInput(new Vector3(0.125f, 0, 0));
            Transform rows = list.slot.transform;
            Assert.Equal(2, rows.childCount); // current and target
            Assert.Equal(new Vector3(125, 0, 0), list.GetEntries()[0]);
            Assert.Equal("125.0000", rows.GetChild(0).Find("Input_X").GetComponent<UIText>().GetText());
            Assert.Equal("125.0000", rows.GetChild(1).Find("Input_X").GetComponent<UIText>().GetText());
        }

        [Fact]
        public void PoiRowSelectsOnAClickAndActivatesOnADoubleClick()
        {
            // The row template comes from the POI menu resource, so the rows built here match that
            // menu.
            GameObject row = Resources.Load<GameObject>("POISelectionMenu").transform.Find("Templates/POIListEntry").gameObject; // the POI list menu's row
            var list = ListView<POIListView>("POIList", row);
            list.gameObject.SetActive(true);
            Frames(1);
            var pois = new List<POI.POI> { new POI.POI { poiId = "Entrance" }, new POI.POI { poiId = "Press" } };
            // Rows follow the list order, so child 1 is Press.
            list.SetEntries(pois);
            var selected = new List<string>();
            var activated = new List<string>();
            list.OnEntrySelected.AddListener(p => selected.Add(p.poiId));
            list.OnEntryActivated.AddListener(p => activated.Add(p.poiId));
            Button press = list.slot.transform.GetChild(1).GetComponent<Button>();
            Assert.Equal("Press", press.GetComponentInChildren<TMP_Text>().text);

            // A one-second frame first separates these clicks from any earlier ones.
            Frames(1, 1f);
            press.onClick.Invoke();
            Frames(1, 0.1f);
            press.onClick.Invoke(); // within 0.3 s
            Frames(1, 0.5f);
            press.onClick.Invoke(); // a new single click
            // The first click selects. The second, within 0.3 s, activates instead of selecting
            // again. The third, 0.5 s later, selects again, which gives two selections and one
            // activation.
            Assert.Equal(new[] { "Press", "Press" }, selected);
            Assert.Equal(new[] { "Press" }, activated);
        }
    }
}
