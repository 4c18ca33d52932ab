/*
 * Covers the pieces around navigation. It checks that the InputManager enables its maps and hands
 * out action references, and that an interaction refuses a press while right Alt is held. It also
 * checks ground following and its saved settings, and the networked line and geometry prefabs used
 * with a NetworkConnection that is not connected.
 */
using System;
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.Navigation
{
    /// <summary>Input-action plumbing, ground following and the networked line/geometry helpers (010).</summary>
    [Collection("Engine")]
    public class PlumbingTests : IDisposable
    {
        public PlumbingTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        [Fact]
        public void InputManagerEnablesItsMapsAndHandsOutReferencesByName()
        {
            var rig = new NavRig();
            // Building the rig alone enables the General and HMD maps.
            Assert.True(rig.Asset.FindActionMap("General").enabled);
            Assert.True(rig.Asset.FindActionMap("HMD").enabled);
            var reference = InputManager.instance.GetInputActionReference("TeleportKey");
            Assert.Same(rig.Action("TeleportKey"), reference.action);
            // An unknown action name yields null.
            Assert.Null(InputManager.instance.GetInputActionReference("NoSuchAction"));
        }

        [Fact]
        public void AltKeyCancelsTheNoAltInteractionOtherwiseAPressPerforms()
        {
            var interaction = new NoAltKeyPressInteraction();
            var control = new ButtonControl { isPressed = true };
            var context = new InputInteractionContext(control);
            // A pressed control with Alt up performs.
            interaction.Process(ref context);
            Assert.Equal(InputActionPhase.Performed, context.phase);

            // With right Alt held, the same press cancels instead.
            Keyboard.current.rightAltKey.isPressed = true;
            context = new InputInteractionContext(control);
            interaction.Process(ref context);
            Assert.Equal(InputActionPhase.Canceled, context.phase);
        }

        [Fact]
        public void GroundFollowingKeepsItsSettingsAndStaysPutWithoutALicensedPick()
        {
            var rig = new NavRig().Init(ViewingSetup.DeviceType.DESKTOP, NavigationSetupType.Type.KEYBOARD_MOUSE_TOUCH);
            var gf = rig.Platform.gameObject.AddComponent<Groundfollowing>();
            gf.navigationPlatformGO = rig.Platform.gameObject;
            gf.triggerPolicy = Groundfollowing.TriggerPolicy.UPDATE;
            rig.Platform.transform.position = new Vector3(0, 3, 0);
            // The flag and a pick distance of 4 are set after the platform is placed 3 units up.
            gf.SetEnabledFlag(true);
            gf.SetPickDistance(4f);
            NavRig.Frames(5);
            Assert.Equal(3f, rig.Platform.transform.position.y); // the GPU pick is refused by the licence check: no ground
            // The enabled flag is stored in PlayerPrefs as 1.
            Assert.Equal(1, PlayerPrefs.GetInt("GroundfollowingEnabledFlag"));

            var restored = new GameObject("Platform2").AddComponent<Groundfollowing>();
            // A new instance reads both settings back from PlayerPrefs within its first frame.
            Player.Step(1f / 60f);
            Assert.True(restored.GetEnabledFlag());
            Assert.Equal(4f, restored.pickDistance);
        }

        [Fact]
        public void NetworkLineKeepsItsPointsColourAndWidthOffline()
        {
            // The connection object is created before the line prefab is instantiated.
            new GameObject("Managers").AddComponent<global::TelneMex.NetworkConnection>();
            var line = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/NetworkLineRenderer")).GetComponent<NetworkLineRenderer>();
            line.SetControlPointList(new List<Vector3> { Vector3.zero, Vector3.one });
            // Two points from the list plus one added point make 3, and the LineRenderer mirrors
            // them.
            line.AddControlPoint(new Vector3(2, 0, 0));
            line.SetColor(Color.cyan);
            line.SetLineWidth(0.02f);
            var lr = line.GetComponent<LineRenderer>();
            Assert.Equal(3, lr.positionCount);
            Assert.Equal(new Vector3(2, 0, 0), lr.GetPosition(2));
            Assert.Equal(Color.cyan, lr.material.color);
            Assert.Equal(0.02f, lr.startWidth);
            Assert.Equal(3, line.GetControlPoints().Count);
        }

        [Fact]
        public void GeometryPrefabLoadsItsPrefabAndToggles()
        {
            new GameObject("Managers").AddComponent<global::TelneMex.NetworkConnection>();
            var ngp = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/NetworkGeometryPrefab")).GetComponent<NetworkGeometryPrefab>();
            ngp.SetPrefabPath("Navigation/Avatar/Avatar-PosePreview");
            // SetPrefabPath instantiates the named resource as a child, so its Body part is found
            // under it.
            Assert.NotNull(ngp.transform.Find("Avatar-PosePreview/Body"));
            ngp.SetLayerMask("Ignore Raycast");
            // Ignore Raycast is Unity's built-in layer 2, and the layer reaches the nested Body
            // object.
            Assert.Equal(2, ngp.transform.Find("Avatar-PosePreview/Body").gameObject.layer);
            ngp.SetEnableFlag(false);
            Assert.False(ngp.gameObject.activeSelf);
            // Disabling deactivates the object, and the flag reads back false.
            Assert.False(ngp.GetEnableFlag());
            Assert.Equal(new Vector3(0f, -100000f, 0f), SimpleTransform.Nowhere);
        }
    }
}
