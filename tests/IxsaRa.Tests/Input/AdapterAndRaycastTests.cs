/*
 * Exercises input-side components on the engine. It covers an HMD controller adapter that reads
 * bound input actions and keeps last-frame values, the hand adapter's pinch with two thresholds,
 * and a camera raycast object that answers nothing under a refused licence. It also covers the
 * LookupTable id allocator, conversion of a DTrack body rotation matrix to a quaternion, and a
 * networked primitive set up without a peer. Each test begins and ends with Player.Reset. Dispose
 * also cleans up the shared LookupTable, because two tests expect the first id handed out to be 1.
 */
using System;
using IxsaRa.CameraRaycast;
using IxsaRa.InputSystem;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.Input
{
    /// <summary>HMD input adapters (010), the licensed GPU raycast (001), DTrack body data and networked primitives.</summary>
    [Collection("Engine")]
    public class AdapterAndRaycastTests : IDisposable
    {
        public AdapterAndRaycastTests() => Player.Reset();
        /// <summary>
        /// Without CleanUp, ids from one test would carry into the next, and the expected ids 1 and
        /// 2 would shift.
        /// </summary>
        public void Dispose() { Player.Reset(); LookupTable.Instance.CleanUp(); }

        [Fact]
        public void ControllerAdapterReadsItsActionsAndKeepsLastFrameValues()
        {
            var trigger = new InputAction("Trigger");
            var value = new InputAction("Value0");
            var go = new GameObject("PointerProxyRight");
            // The object is inactive while the adapter is added and its actions are assigned, so
            // the adapter is enabled only once both actions are bound.
            go.SetActive(false);
            var adapter = go.AddComponent<InputAdapterHMDController>();
            adapter.controllerButton0Action = new InputActionProperty(trigger);
            adapter.controllerValue0Action = new InputActionProperty(value);
            go.SetActive(true);

            // The press and the value are set before the step, and the adapter sees them during
            // that 1/60 s frame.
            trigger.Press();
            value.SetValue(0.7f);
            Player.Step(1f / 60f);
            // The button counts as pressed down on the frame in which the press is first read.
            Assert.True(adapter.GetButtonStateDown(InputSystemManager.ButtonTypes.PRIMARYTRIGGERBUTTON));
            Assert.Equal(0.7f, adapter.GetValueLF(InputSystemManager.AxisTypes.TRIGGER));
            // The value changes without a new step: GetValue already returns 0.2, while GetValueLF
            // still holds the 0.7 read on the last frame.
            value.SetValue(0.2f);
            Assert.Equal(0.2f, adapter.GetValue(0));
            Assert.Equal(0.7f, adapter.GetValueLF(0));
        }

        [Fact]
        public void HandPinchEngagesBelowOnePointFiveCentimetresAndReleasesAboveTwoPointTwo()
        {
            var hand = new GameObject("Hand");
            var thumb = new GameObject("ThumbTip"); thumb.transform.SetParent(hand.transform);
            var index = new GameObject("IndexTip"); index.transform.SetParent(hand.transform);
            var adapter = hand.AddComponent<InputAdapterHMDHand>();
            adapter.thumbTipGO = thumb;
            adapter.indexTipGO = index;

            // The thumb tip stays at the origin and the index tip moves d metres along x, so d is
            // the pinch distance. Each call steps half a second before reading button 0.
            bool PinchAt(float d) { index.transform.localPosition = new Vector3(d, 0, 0); Player.Step(0.5f); return adapter.GetButtonState(0); }
            // 3 cm is above the 2.2 cm release distance, so there is no pinch. 1 cm, below 1.5 cm,
            // engages it, and 2.5 cm releases it again.
            Assert.False(PinchAt(0.03f));
            Assert.True(PinchAt(0.01f));
            Assert.True(PinchAt(0.018f)); // between the thresholds the state is kept
            Assert.False(PinchAt(0.025f));
        }

        [Fact]
        public void RaycastsStayBehindTheRefusedLicence()
        {
            var target = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // After the LookupTable cleanup, the cube receives the first id, 1.
            Assert.Equal(1, LookupTable.Instance.RegisterGameObject(target));
            var probe = new GameObject("Probe").AddComponent<CameraRaycastObject>();
            // The 100f passed here is the value GetFarClipPlane reports at the end.
            probe.Initialize(16, 16, 0.01f, probe.transform, 0.01f, 100f, false, true);
            probe.RegisterLicense("LICENSE_NAME_PLACEHOLDER", "LICENSE_KEY_PLACEHOLDER");
            // The condition is never true, so this simply runs three frames of 1/60 s after the
            // licence call. The result is ignored.
            Player.StepUntil(() => false, 1f / 60f, 3);

            var hit = new CameraRaycastObject.CrcHitInfo();
            // With the licence refused, Raycast returns false and leaves the hit empty, and
            // GetVisibleObjects returns null, even though the ray points straight at the cube.
            Assert.False(probe.Raycast(new Ray(new Vector3(0, 0, -5), Vector3.forward), ref hit));
            Assert.Null(hit.gameObject);
            Assert.Null(probe.GetVisibleObjects(new Ray(new Vector3(0, 0, -5), Vector3.forward)));
            // Settings from Initialize remain readable even without a licence.
            Assert.Equal(100f, probe.GetFarClipPlane());
        }

        [Fact]
        public void LookupTableReusesFreedIds()
        {
            // Ids are handed out from 1 upward: 1 for A, 2 for B.
            var a = new GameObject("A"); var b = new GameObject("B");
            Assert.Equal(1, LookupTable.Instance.RegisterGameObject(a));
            Assert.Equal(2, LookupTable.Instance.RegisterGameObject(b));
            // After id 1 is removed, its slot returns null and A's id lookup returns 0. The next
            // registration takes the freed 1 rather than 3.
            LookupTable.Instance.RemoveGameObject(1);
            Assert.Null(LookupTable.Instance.GetGameObject(1));
            Assert.Equal(0, LookupTable.Instance.GetGameObjectID(a));
            Assert.Equal(1, LookupTable.Instance.RegisterGameObject(new GameObject("C")));
        }

        [Fact]
        public void DTrackBodyGivesItsRotationAsQuaternion()
        {
            // 90° about z: columns (0,1,0), (-1,0,0), (0,0,1).
            var body = new DTrackSDK.DTrackBody(3, 0.9f, 1, 2, 3, 0, 1, 0, -1, 0, 0, 0, 0, 1);
            // A negative second constructor argument gives an untracked body, as the second body
            // below shows. This one uses 0.9.
            Assert.True(body.IsTracked);
            var q = body.Quaternion;
            // For 90° about z, w and z are both cos 45° = sin 45° = √0.5 ≈ 0.7071, so index 0
            // holds w and index 3 holds z. Both are compared to four decimals.
            Assert.Equal(Mathf.Sqrt(0.5f), q[0], 4);
            Assert.Equal(Mathf.Sqrt(0.5f), q[3], 4);
            Assert.False(new DTrackSDK.DTrackBody(3, -1f, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1).IsTracked);
        }

        [Fact]
        public void NetworkedPrimitiveBuildsItsShapeAndColourOffline()
        {
            var managers = new GameObject("Managers");
            // A NetworkConnection is present but never connected, so InitPrimitive and SetColor
            // run with no peer.
            managers.AddComponent<global::TelneMex.NetworkConnection>();
            var prefab = Resources.Load<GameObject>("Prefabs/NetworkGeometryPrimitive");
            var ngp = UnityEngine.Object.Instantiate(prefab).GetComponent<NetworkGeometryPrimitive>();
            ngp.InitPrimitive(PrimitiveType.Sphere);
            ngp.SetColor(Color.yellow);
            // A sphere primitive produces a child carrying a SphereCollider and a MeshRenderer,
            // and that renderer's material takes the colour.
            var shape = ngp.GetComponentInChildren<SphereCollider>();
            Assert.NotNull(shape);
            Assert.Equal(Color.yellow, shape.GetComponent<MeshRenderer>().material.color);
            // SetEnabledFlag(false) deactivates the primitive's own object, not just a child.
            ngp.SetEnabledFlag(false);
            Assert.False(ngp.gameObject.activeSelf);
        }
    }
}
