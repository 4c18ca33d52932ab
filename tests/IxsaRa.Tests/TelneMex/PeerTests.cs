using System.Collections.Generic;
using System.Linq;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class PeerTests : NetTest
    {
        [Fact]
        public void PeersJoinGetIndicesGetBufferedMessagesShareStatusAndLeave()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var joined = new List<int>();
            var left = new List<int>();
            a.AddPeerJoinedListener(p => joined.Add(p.clientId.Get()));
            a.AddPeerLeftListener(id => left.Add(id));

            var peerA = Spawn<RecordingPeer>(a, "RecordingPeer");
            Assert.True(Pump(() => peerA.clientId.Get() == a.GetId()));
            // B writes to A before B's Peer exists on A: A keeps the message until that peer joins.
            b.SendPeerMessage(a.GetId(), "early");
            Frames(10);
            var peerB = Spawn<RecordingPeer>(b, "RecordingPeer");
            var bOnA = CopyOn<RecordingPeer>(a, peerB);
            Assert.True(Pump(() => bOnA.messages.Contains("early")));
            Assert.Contains((int)b.GetId(), joined);
            Assert.Equal(0, a.GetPeerIndex());
            Assert.True(Pump(() => b.GetPeerIndex() == 1));

            // A's own peer publishes the status A sees for each other peer.
            bOnA.UpdateStatus(PeerStatus.IceConnected);
            var aOnB = CopyOn<RecordingPeer>(b, peerA);
            Assert.True(Pump(() => aOnB.statusList.Any(s => s.id == b.GetId() && s.status == PeerStatus.IceConnected)));

            ushort bId = b.GetId();
            Object.Destroy(b.gameObject);
            Assert.True(Pump(() => left.Contains(bId) && bOnA == null));
            Assert.False(a.peers.ContainsKey(bId));
        }
    }
}
