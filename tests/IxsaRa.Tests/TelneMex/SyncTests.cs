using System;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class SyncTests : NetTest
    {
        [Fact]
        public void MovedObjectArrivesQuantizedAndInterpolatedAlsoForALateJoiner()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var cube = Spawn<NetworkLocalTransformObject>(a, "Cube");
            cube.transform.localPosition = new Vector3(1, 2, 3);
            var onB = CopyOn<NetworkLocalTransformObject>(b, cube);
            Assert.True(Pump(() => (onB.transform.localPosition - new Vector3(1, 2, 3)).magnitude < 0.001f));

            // Several moves: the first update is absolute, the following ones are deltas.
            for (int i = 1; i <= 5; i++)
            {
                cube.transform.localPosition = new Vector3(1 + 0.1f * i, 2, 3.25f);
                cube.transform.localRotation = Quaternion.Euler(0, 18 * i, 0);
                Frames(6);
            }
            Vector3 target = new Vector3(1.5f, 2, 3.25f);
            bool sawMidway = false;
            Assert.True(Pump(() =>
            {
                float x = onB.transform.localPosition.x;
                sawMidway |= x > 1.01f && x < 1.49f;
                return (onB.transform.localPosition - target).magnitude < 0.0011f;
            }));
            Assert.True(sawMidway);
            Assert.True(Quaternion.Angle(onB.transform.localRotation, Quaternion.Euler(0, 90, 0)) < 0.5f);

            NetworkConnection c = Connect("C");
            var onC = CopyOn<NetworkLocalTransformObject>(c, cube);
            Assert.True(Pump(() => (onC.transform.localPosition - target).magnitude < 0.0011f));
            cube.transform.localPosition = new Vector3(0, 0, 0);
            Assert.True(Pump(() => onC.transform.localPosition.magnitude < 0.0011f && onB.transform.localPosition.magnitude < 0.0011f));
        }

        [Fact]
        public void RoomClockFollowsTheServerAndInterpolationSettingsAreShared()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            Assert.True(Pump(() => a.GetTime() > 0));
            Assert.True(Math.Abs(a.GetTime() - server.Now) < 0.5, a.GetTime() + " vs " + server.Now);
            double before = NetworkConnectionBase.now;
            Frames(10);
            Assert.True(NetworkConnectionBase.now > before);

            float oldOffset = InterpolatedNetworkTransform.Settings.timelineOffset;
            try
            {
                var settings = Spawn<SharedInterpolationSettings>(a, "SharedInterpolationSettings");
                var onB = CopyOn<SharedInterpolationSettings>(b, settings);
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
