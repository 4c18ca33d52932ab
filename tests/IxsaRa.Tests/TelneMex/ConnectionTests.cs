using System.Collections.Generic;
using System.Linq;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class ConnectionTests : NetTest
    {

        [Fact]
        public void ConnectsGetsReadyAnswersPingAndReconnectsAfterTheServerDropsIt()
        {
            NetworkConnection a = Connect("A");
            ushort firstId = a.GetId();
            Assert.True(firstId > 0);
            a.printStatistics = true;
            Assert.True(Pump(() => { Player.InvokeMessage(a, "OnGUI"); return GUI.lastLabel != null && !GUI.lastLabel.Contains("Ping: 0 ms"); }));
            Assert.DoesNotContain("-", GUI.lastLabel.Split("Ping:")[1]);

            int disconnects = 0;
            a.AddDisconnectListener(() => disconnects++);
            server.DropAllClients();
            bool readyAgain = false;
            Assert.True(Pump(() => disconnects == 1));
            a.WhenReady(() => readyAgain = true);
            Assert.True(Pump(() => readyAgain && a.connected, 600));
            Assert.NotEqual(firstId, a.GetId());
        }

        [Fact]
        public void OutgoingMessagesAreSpreadOverFramesWithinTheBandwidthBudget()
        {
            NetworkConnection a = Connect("A", bandwidthMbps: 0.001f);
            NetworkConnection b = Connect("B");
            var peerOfA = Spawn<RecordingPeer>(a, "RecordingPeer");
            var aOnB = CopyOn<RecordingPeer>(b, peerOfA);
            Assert.True(Pump(() => aOnB.clientId.Get() == a.GetId()));
            var bPeer = Spawn<RecordingPeer>(b, "RecordingPeer");
            var bOnA = CopyOn<RecordingPeer>(a, bPeer);
            Assert.True(Pump(() => bOnA.clientId.Get() == b.GetId()));

            // 0.001 Mbit/s is 2 bytes per 1/60 s: one message per period goes out, so they arrive
            // over several frames, in order.
            var onB = b.peers[a.GetId()] as RecordingPeer;
            int seen = 0, framesWithArrivals = 0;
            for (int i = 0; i < 12; i++) bOnA.SendPeerMessage("m" + i);
            Assert.True(Pump(() =>
            {
                if (onB.messages.Count > seen) { framesWithArrivals++; seen = onB.messages.Count; }
                return seen == 12;
            }));
            Assert.True(framesWithArrivals >= 4, framesWithArrivals + " frames");
            Assert.Equal(Enumerable.Range(0, 12).Select(i => "m" + i), onB.messages);
        }
    }
}
