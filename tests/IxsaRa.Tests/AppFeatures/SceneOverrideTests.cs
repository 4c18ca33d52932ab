/*
 * Checks material overrides applied through the app's MaterialOverrideSwitcher and the drive menu
 * built on them. A scene-wide colour override recolours every streamed part and changes the
 * ambient lighting. Clearing it restores each part's own material and the hall's lighting. A group
 * override touches only the parts given to it. The drive menu test toggles the flow view, shows
 * that clearing overrides closes it, and highlights and unhighlights a group of parts with its
 * label and leader line.
 */
using System.Collections.Generic;
using Galdatec.RalbeTorNexus;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Material overrides of the running app's scene (the switcher of the start scene) and the drive menu using it.</summary>
    [Collection("Engine")]
    public class SceneOverrideTests
    {
        /// <summary>
        /// Creates a part under the loader's transform with its own Standard material of the given
        /// colour, so each override can be compared against that original colour.
        /// </summary>
        static RalbeTorNexusObject NexusPart(string name, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(NexusLoaderManager.instance.loader.transform); // where the loader puts what it streams
            var part = go.AddComponent<RalbeTorNexusObject>();
            part.SetMaterial(new Material(Shader.Find("Standard")) { color = color });
            return part;
        }

        [Fact]
        public void SceneOverrideSwitchesAllNexusObjectsAndClearingRestoresMaterialsAndLighting()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            RalbeTorNexusObject pump = NexusPart("Pump", Color.blue), tank = NexusPart("Tank", Color.green);
            var switcher = MaterialOverrideSwitcher.instance;

            // A scene colour override turns every part cyan and switches the ambient mode to
            // Trilight.
            switcher.ToggleOverride(MaterialOverrideSwitcher.OverrideMode.Scene, MaterialOverrideSwitcher.OverrideType.Color, false, Color.cyan);
            Assert.Equal(Color.cyan, pump.GetMaterial().color);
            Assert.Equal(Color.cyan, tank.GetMaterial().color);
            Assert.Equal(AmbientMode.Trilight, RenderSettings.ambientMode);

            // Type None with the flag set clears the scene override: both original colours, the
            // Flat ambient mode and the None type come back.
            switcher.ToggleOverride(MaterialOverrideSwitcher.OverrideMode.Scene, MaterialOverrideSwitcher.OverrideType.None, true);
            Assert.Equal(Color.blue, pump.GetMaterial().color);
            Assert.Equal(Color.green, tank.GetMaterial().color);
            Assert.Equal(AmbientMode.Flat, RenderSettings.ambientMode); // the hall's lighting (source 0)
            Assert.Equal(MaterialOverrideSwitcher.OverrideType.None, switcher.GetActiveOverrideType());

            // a group override touches only its objects
            switcher._transparentOverrideMaterial.color = new Color(1, 1, 1, 0.25f);
            // The transparent override takes its alpha of 0.25 from the switcher's transparent
            // material, which was set on the line above, and applies it to the tank alone.
            switcher.ToggleOverride(MaterialOverrideSwitcher.OverrideMode.Group, MaterialOverrideSwitcher.OverrideType.Transparent, false, new[] { tank });
            Assert.Equal(0.25f, tank.GetMaterial().color.a);
            Assert.Equal(Color.blue, pump.GetMaterial().color);
            // Clear also undoes group overrides, so the tank is green again.
            switcher.Clear();
            Assert.Equal(Color.green, tank.GetMaterial().color);
        }

        [Fact]
        public void DriveMenuTogglesTheSharedFlowViewAndHighlightsAGroupWithItsLabel()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            GameObject root = SceneFields.InactiveRoot("Velbevo");
            var flow = root.AddComponent<FlowVisualizationControl>();
            // Every flow component and occluder array is empty, so the flow control only has its
            // enabled state to toggle.
            flow.pumpFlowVisComponents = flow.frontFlowVisComponents = flow.rearFlowVisComponents = flow.occluders = new GameObject[0];
            GameObject Part(string name, Vector3 at)
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = name;
                cube.transform.SetParent(root.transform);
                cube.transform.position = at;
                // Each cube gets its own grey material, so highlight and restore can be read back
                // through sharedMaterial.
                cube.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { color = Color.gray };
                return cube;
            }
            GameObject pump = Part("Pumpe", new Vector3(1, 0, 0)), housing = Part("Gehaeuse", Vector3.zero);
            GameObject menuGo = root.Child("Menu");
            var button = menuGo.Child("FlowButton").AddComponent<Button>();
            // The menu is registered offline under the name "VarioDriveMenu".
            var menu = Offline.Local(menuGo.AddComponent<VarioDriveMenuControl>(), "VarioDriveMenu");
            menu.flowVisualization = button;
            menu.flowVisualizationControl = flow;
            GameObject shaft = root.Child("Stellachse");
            // The shaft has three child bolts, B1 to B3.
            shaft.AddComponent<Stellachse>().With("bolt1", shaft.Child("B1")).With("bolt2", shaft.Child("B2")).With("bolt3", shaft.Child("B3"));
            menu.varioDriveController = root.AddComponent<VarioDriveController>();
            menu.velbevoRoot = root;
            menu.label = root.Child("Label");
            menu.lapelText = menu.label.AddComponent<TextMeshProUGUI>();
            menu.lineRenderer = root.AddComponent<LineRenderer>();
            menu.highlightMaterial = new Material((Shader)null) { color = Color.yellow };
            menu.occluderMaterial = new Material((Shader)null) { color = new Color(1, 1, 1, 0.1f) };
            // The single group "Pumpe" highlights the pump, fades the housing as an occluder and
            // places its label at (0,1,0).
            menu.objectGroups = new List<VarioDriveMenuControl.ObjectGroupStruct> { new VarioDriveMenuControl.ObjectGroupStruct
                { name = "Pumpe", labelPos = new Vector3(0, 1, 0), objects = new List<GameObject> { pump }, occluders = new List<GameObject> { housing } } };
            root.SetActive(true);
            // One player step lets the activated components run their startup before the button is
            // used.
            Player.Step(AppStartHost.Dt);

            button.onClick.Invoke();
            Assert.True(flow.IsEnabled());
            MaterialOverrideSwitcher.instance.Clear(); // another override (or leaving the scene) closes the flow view
            Assert.False(flow.IsEnabled());

            // Highlighting group 0 makes the pump yellow, sets the housing to the occluder alpha
            // 0.1, shows the label with the group name, and draws the line from the pump at
            // (1,0,0) to the label position (0,1,0).
            menu.ToggleHighlightGroup(0, null);
            Assert.Equal(Color.yellow, pump.GetComponent<MeshRenderer>().sharedMaterial.color);
            Assert.Equal(0.1f, housing.GetComponent<MeshRenderer>().sharedMaterial.color.a);
            Assert.True(menu.label.activeSelf);
            Assert.Equal("Pumpe", menu.lapelText.text);
            Assert.True(menu.lineRenderer.GetPosition(0) == new Vector3(1, 0, 0) && menu.lineRenderer.GetPosition(1) == new Vector3(0, 1, 0));

            // Unhighlighting group 0 gives both cubes their grey material back.
            menu.ToggleHighlightGroup(null, 0);
            Assert.Equal(Color.gray, pump.GetComponent<MeshRenderer>().sharedMaterial.color);
            Assert.Equal(Color.gray, housing.GetComponent<MeshRenderer>().sharedMaterial.color);
        }
    }
}
