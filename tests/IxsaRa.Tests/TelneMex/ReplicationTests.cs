/*
 * Drives two or three clients of one room server through the NetTest helpers: Connect makes a
 * client, Spawn creates a networked object on one client, CopyOn fetches its replica on another,
 * and Pump steps frames until its condition holds, returning whether it did. The tests follow
 * objects from spawning through id assignment, name linking, locks, ownership transfer and
 * deletion, then check that a dropped server keeps each client's own objects, and that unknown ids
 * and a truncated frame are logged and dropped without ending the connection.
 */
using System.Linq;
using System.Threading;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class ReplicationTests : NetTest
    {
        [Fact]
        public void ObjectsReplicateLinkLockChangeOwnerAndGetDeleted()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var cube1 = Spawn<NetworkLocalTransformObject>(a, "Cube");
            var cube2 = Spawn<NetworkLocalTransformObject>(a, "Cube");
            var onB1 = CopyOn<NetworkLocalTransformObject>(b, cube1);
            var onB2 = CopyOn<NetworkLocalTransformObject>(b, cube2);
            var bCube = Spawn<NetworkLocalTransformObject>(b, "Cube");
            Assert.NotNull(CopyOn<NetworkLocalTransformObject>(a, bCube));
            // Ids come from the blocks the server assigned each client.
            Assert.Equal(cube1.GetId() + 1, cube2.GetId());
            // The check only demands that B's first id lies more than 30 past A's second, so A's
            // and B's ids come from separate ranges.
            Assert.True(bCube.GetId() > cube2.GetId() + 30);
            Assert.Equal("Cube", onB1.networkName);
            Assert.Same(b.transform, onB1.transform.parent);
            Assert.False(onB1.IsOwnedByMe());

            // Scene objects that both clients hold are linked by name to one id.
            var doorA = NetworkObject.AddNetworkObjectComponent<NetworkObject>(new GameObject("Door"), NetworkRegistrationMode.Link, PersistenceLevel.Scene, "Door", a);
            var doorB = NetworkObject.AddNetworkObjectComponent<NetworkObject>(new GameObject("Door"), NetworkRegistrationMode.Link, PersistenceLevel.Scene, "Door", b);
            // Both doors register in Link mode under the same name, so the server gives them one
            // id; B's copy must also be ready before it is used.
            Assert.True(Pump(() => doorA.GetId() != 0 && doorA.GetId() == doorB.GetId() && doorB.IsReady()));

            bool? lockResult = null;
            // Lock returns true once the request is sent, and the callback carries the server's
            // answer, so lockResult stays null until that answer arrives.
            Assert.True(cube2.Lock(ok => lockResult = ok));
            Assert.True(Pump(() => onB2.IsLockedByOther() && lockResult == true));
            // B sees the lock held by A, so its own check refuses before anything is sent.
            Assert.False(onB2.Lock());
            // The server also refuses a lock request that skips the client's own check.
            b.SendLockMessage(cube2.GetId(), b.GetId());
            // A fixed number of frames is used because the expected outcome is that nothing
            // changes, which leaves Pump no condition to wait for.
            Frames(10);
            Assert.True(onB2.IsLockedByOther());
            Assert.True(cube2.IsLockedByMe());
            cube2.Unlock();
            Assert.True(Pump(() => !onB2.IsLockedByOther()));

            Thread.Sleep(600); // ownership changes are debounced for half a second
            // B asks to own A's cube; A learning that it no longer owns it shows the transfer went
            // through the server.
            Assert.True(onB2.TakeOwnership());
            Assert.True(Pump(() => !cube2.IsOwnedByMe()));

            // Destroying the object on its owner removes the replica on B and also its id from B's
            // lookup.
            Object.Destroy(cube1.gameObject);
            Assert.True(Pump(() => onB1 == null));
            Assert.Null(b.GetNetworkObjectById(cube1.GetId()));
        }

        [Fact]
        public void OnDisconnectOwnObjectsAreKeptAndRegisteredAgainOthersAreDestroyed()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var mine = Spawn<NetworkLocalTransformObject>(a, "Cube");
            var theirs = Spawn<NetworkLocalTransformObject>(b, "Cube");
            var theirsOnA = CopyOn<NetworkLocalTransformObject>(a, theirs);
            var mineOnB = CopyOn<NetworkLocalTransformObject>(b, mine);
            uint oldId = mine.GetId();

            // After the drop each client destroys its copies of the other's objects but keeps the
            // objects it owns.
            server.DropAllClients();
            Assert.True(Pump(() => theirsOnA == null && mineOnB == null));
            Assert.NotNull(mine);
            // Reconnecting and registering again takes longer, so this wait gets a limit of 800;
            // the kept object then has a new id that B can look up, and it is still owned by A.
            Assert.True(Pump(() => a.connected && mine.GetId() != 0 && mine.IsReady() && b.GetNetworkObjectById(mine.GetId()) != null, 800));
            Assert.NotEqual(oldId, mine.GetId());
            Assert.True(mine.IsOwnedByMe());
        }

        [Fact]
        public void UnknownIdsAndMalformedFramesAreDroppedAndTheConnectionGoesOn()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            // Ownership of unknown id 999 is refused with a log line, and a lock on it is sent
            // without breaking the connection.
            a.TakeOwnershipOf(999);
            Assert.True(Logged("Cannot take ownership of unknown object 999"));
            a.SendLockMessage(999, a.GetId());
            var blob = Spawn<BlobProbe>(a, "BlobProbe");
            var onB = CopyOn<BlobProbe>(b, blob);

            // A blob update cut off inside its size field: the server passes blobs on unread.
            var w = new NetworkWriter();
            w.WriteByte((byte)Command.BlobUpdate);
            w.WriteObjectId(blob.GetId());
            w.WriteByte(0);
            w.WriteByte(7);
            a.SendRaw(w.ToArray());
            // A well-formed update sent after the broken one still reaches B as its only update,
            // which shows the connection kept working.
            var message = new BlobUpdateMessage(blob.GetId(), 1, 2);
            message.AddUpdate(0, new byte[] { 9, 8 });
            message.Send(a);

            Assert.True(Pump(() => onB.updates.Count == 1));
            Assert.True(Logged("EndOfStreamException"));
            Assert.Equal(new byte[] { 9, 8 }, onB.updates[0].data);
        }
    }
}
