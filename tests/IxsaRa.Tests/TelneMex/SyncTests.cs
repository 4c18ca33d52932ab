using System;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class SyncTests : NetTest
    {
        // NetworkTransformObject resolves its connection in Awake through the scene's one connection;
        // with two clients in this process the test uses list transforms, which are made after Awake.
        [Fact]
        public void MovedTransformsArriveQuantizedAndInterpolatedAlsoForALateJoiner()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var limbs = Spawn<Limbs>(a, "Limbs");
            Transform arm = limbs.transform.GetChild(1);
            arm.localPosition = new Vector3(1, 2, 3);
            var onB = CopyOn<Limbs>(b, limbs);
            Transform armOnB = onB.transform.GetChild(1);
            Assert.True(Pump(() => (armOnB.localPosition - new Vector3(1, 2, 3)).magnitude < 0.001f));

            // Several moves: the first update is absolute, the following ones are deltas.
            for (int i = 1; i <= 5; i++)
            {
                arm.localPosition = new Vector3(1 + 0.1f * i, 2, 3.25f);
                arm.localRotation = Quaternion.Euler(0, 18 * i, 0);
                Frames(6);
            }
            Vector3 target = new Vector3(1.5f, 2, 3.25f);
            bool sawMidway = false;
            Assert.True(Pump(() =>
            {
                float x = armOnB.localPosition.x;
                sawMidway |= x > 1.01f && x < 1.49f;
                return (armOnB.localPosition - target).magnitude < 0.0011f;
            }));
            Assert.True(sawMidway);
            Assert.True(Quaternion.Angle(armOnB.localRotation, Quaternion.Euler(0, 90, 0)) < 0.5f);

            // A late joiner gets the pose the server built from the absolute update and the deltas.
            NetworkConnection c = Connect("C");
            Transform armOnC = CopyOn<Limbs>(c, limbs).transform.GetChild(1);
            Assert.True(Pump(() => (armOnC.localPosition - target).magnitude < 0.0011f));
            arm.localPosition = Vector3.zero;
            Assert.True(Pump(() => armOnC.localPosition.magnitude < 0.0011f && armOnB.localPosition.magnitude < 0.0011f));
        }

        [Fact]
        public void RoomClockFollowsTheServerAndInterpolationSettingsAreShared()
        {
            // The first Time message sets the clock to the server's (sent between t0 and t1).
            double t0 = server.Now;
            NetworkConnection a = Connect("A");
            Assert.True(Pump(() => a.GetTime() > 0));
            Assert.InRange(a.GetTime(), t0, server.Now + 0.05);
            t0 = server.Now;
            NetworkConnection b = Connect("B");
            Assert.True(Pump(() => b.GetTime() > t0));
            Assert.InRange(b.GetTime(), t0, server.Now + 0.05);
            double before = NetworkConnectionBase.now;
            Frames(10);
            Assert.True(NetworkConnectionBase.now > before);

            float oldOffset = InterpolatedNetworkTransform.Settings.timelineOffset;
            try
            {
                var settings = Spawn<SharedInterpolationSettings>(a, "SharedInterpolationSettings");
                CopyOn<SharedInterpolationSettings>(b, settings);
                settings.SetTimelineOffset(0.3f);
                // Both clients share this process's statics: undo A's local write so only B's
                // receipt of the property can set it again.
                InterpolatedNetworkTransform.Settings.timelineOffset = oldOffset;
                Assert.True(Pump(() => InterpolatedNetworkTransform.Settings.timelineOffset == 0.3f));
            }
            finally
            {
                InterpolatedNetworkTransform.Settings.timelineOffset = oldOffset;
            }
        }
    }
}
