using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.UI;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR.Hands;
using UnityEngine.UI;
using UnityEngine.XR.Management;
using Xunit;

namespace IxsaRa.Tests.Tools
{
    [Collection("Engine")]
    public class PinchAndLeverTests
    {
        [Fact]
        public void APinchOfTheTrackedRightHandPressesTheRemoteSelectUntilTheFingersPartOrTrackingIsLost()
        {
            Player.Reset();
            try
            {
                var hands = new XRHandSubsystem();
                XRGeneralSettings.Instance.Manager.activeLoader = new XRLoader().With(hands);
                // the right hand's pointer as the hand rig holds it: line, remote-input sender, pinch detector
                var pointer = new GameObject("RightHandPointer");
                pointer.AddComponent<LineRenderer>().sharedMaterial = new Material((Shader)null) { color = Color.white };
                var sender = pointer.AddComponent<Futurus.RemoteInput.ExampleRemoteInputSender>();
                pointer.AddComponent<PinchDetector>();
                Player.Step(1f / 60f);

                bool Hand(float gap, XRHandSubsystem.UpdateSuccessFlags flags = XRHandSubsystem.UpdateSuccessFlags.All)
                {
                    hands.rightHand.SetJointPose(XRHandJointID.Wrist, new Pose(new Vector3(0, 1, 0.2f), Quaternion.identity));
                    hands.rightHand.SetJointPose(XRHandJointID.ThumbTip, new Pose(new Vector3(0, 1, 0.4f), Quaternion.identity));
                    hands.rightHand.SetJointPose(XRHandJointID.IndexTip, new Pose(new Vector3(gap, 1, 0.4f), Quaternion.identity));
                    hands.RaiseUpdate(flags);
                    Player.Step(1f / 60f);
                    return sender.SelectDown;
                }
                Assert.False(Hand(0.03f));
                Assert.True(Hand(0.015f));
                Assert.Equal(new Vector3(0, 1, 0.2f), pointer.transform.localPosition); // the pointer follows the wrist
                Assert.False(Hand(0.02f)); // the threshold itself no longer pinches
                Assert.True(Hand(0.01f));
                Assert.False(Hand(0.01f, XRHandSubsystem.UpdateSuccessFlags.LeftHandRootPose)); // right hand lost
            }
            finally { Player.Reset(); }
        }

        [Fact]
        public void AfterTheFingerLeavesTouchRangeTheTrackedHandDrivesThePointerAndItsRay()
        {
            Player.Reset();
            try
            {
                var hands = new XRHandSubsystem();
                XRGeneralSettings.Instance.Manager.activeLoader = new XRLoader().With(hands);
                var touch = new GameObject("IndexTip").AddComponent<Futurus.RemoteInput.TouchRemoteInputSender>();
                var pointer = new GameObject("RightHandPointer");
                pointer.SetActive(false);
                var line = pointer.AddComponent<LineRenderer>();
                line.sharedMaterial = new Material((Shader)null) { color = Color.white };
                var sender = pointer.AddComponent<Futurus.RemoteInput.ExampleRemoteInputSender>();
                IxsaRa.Example.StartScene.Set(pointer.AddComponent<PinchDetector>(), "_touchSender", touch);
                pointer.SetActive(true);
                Player.Step(1f / 60f);

                touch.inRange.Invoke(true);
                touch.inRange.Invoke(false); // the fingertip leaves a touch panel
                hands.rightHand.SetJointPose(XRHandJointID.Wrist, new Pose(new Vector3(0, 1, 0.2f), Quaternion.identity));
                hands.rightHand.SetJointPose(XRHandJointID.ThumbTip, new Pose(new Vector3(0, 1, 0.4f), Quaternion.identity));
                hands.rightHand.SetJointPose(XRHandJointID.IndexTip, new Pose(new Vector3(0.04f, 1, 0.4f), Quaternion.identity));
                hands.RaiseUpdate(XRHandSubsystem.UpdateSuccessFlags.All); // tracked, not pinching
                Player.Step(1f / 60f);
                Assert.True(sender.enabled);
                Assert.True(line.enabled);
                Assert.Equal(new Vector3(0, 1, 0.2f), line.GetPosition(0)); // the ray starts at the wrist
                Assert.Equal(new Vector3(0.02f, 1, 0.4f), line.GetPosition(1));
            }
            finally { Player.Reset(); }
        }

        [Fact]
        public void PressingOnALeverOpensItsPieMenuLockedAndPointingPicksASection()
        {
            using var rig = new ToolRig();
            var c = new Vector3(0, -1, 5);
            var lever = new GameObject("Lever");
            lever.SetActive(false);
            lever.transform.position = c;
            lever.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.05f);
            lever.AddComponent<LineRenderer>();
            lever.AddComponent<NetworkTransformLinkObject>();
            // its pie menu facing the user, four sections counter-clockwise from the right
            var pieGO = new GameObject("LeverPieMenu");
            pieGO.transform.SetParent(lever.transform, false);
            pieGO.AddComponent<Canvas>().enabled = false;
            var pie = pieGO.AddComponent<PieMenu>();
            pie.registrationMode = global::TelneMex.NetworkRegistrationMode.Link;
            pie.networkName = "LeverPieMenu";
            for (int i = 0; i < 4; i++)
            {
                var s = new GameObject("Section" + i);
                s.transform.SetParent(pieGO.transform, false);
                s.AddComponent<Image>();
                pie.sections.Add(s.AddComponent<UIImage>());
            }
            var handle = lever.AddComponent<RotationLeverHandle>();
            handle.registrationMode = global::TelneMex.NetworkRegistrationMode.Link;
            handle.networkName = "Lever";
            handle.pieMenu = pie;
            lever.SetActive(true);
            rig.Step(5);
            var picked = new List<int>();
            pie.activeSectionisChange.AddListener(picked.Add);

            rig.PointAt(c); rig.Action("MouseButtonLeft").Press(); rig.Step(2);
            Assert.True(pieGO.GetComponent<Canvas>().enabled);
            Assert.True(rig.Host.Until(() => handle.networkObj.IsLockedByMe(), 300));
            rig.PointAt(c + new Vector3(0, 0.3f, 0)); rig.Step(2);
            Assert.Equal(1, picked[^1]); // above the centre: the second quarter

            rig.Action("MouseButtonLeft").Release(); rig.Step(2);
            Assert.False(pieGO.GetComponent<Canvas>().enabled);
            Assert.False(handle.networkObj.IsLockedByMe());
        }
    }
}
