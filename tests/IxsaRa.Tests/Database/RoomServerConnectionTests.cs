using System;
using System.Collections.Generic;
using System.IO;
using IxsaRa.Backend;
using IxsaRa.Database;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.Database
{
    /// <summary>Room list pushed over /ws/rooms/ to RoomServerConnection as the app joins it: on the Database's GameObject.</summary>
    [Collection("Engine")]
    public class RoomServerConnectionTests : IDisposable
    {
        readonly BackendServer backend;
        readonly IxsaRa.Database.Database db;
        readonly RoomServerConnection rooms;
        readonly List<string> events = new List<string>();

        public RoomServerConnectionTests()
        {
            Player.Reset();
            backend = BackendServer.Start(0, Path.Combine(AppContext.BaseDirectory, "settings.json"));
            var go = new GameObject("Database");
            db = go.AddComponent<IxsaRa.Database.Database>();
            db.restApiBase = backend.BaseUrl;
            rooms = go.AddComponent<RoomServerConnection>();
            rooms.AddRoomAddedListener(r => events.Add("added " + r.title));
            rooms.AddRoomChangedListener(r => events.Add("changed " + r.title));
            rooms.AddRoomRemovedListener(r => events.Add("removed " + r.title));
        }

        public void Dispose()
        {
            Player.Reset();
            backend.Dispose();
        }

        [Fact]
        public void RoomEventsFollowTheBackendAndSurviveAReconnect()
        {
            DatabaseTests.Await<bool>(cb => db.Login(DatabaseTests.Email, DatabaseTests.Password, (b, e) => cb(b, e)));
            Assert.True(Player.StepUntil(() => rooms.connected), "login connects the room socket");

            var (room, _) = DatabaseTests.Await<RoomDescription>(cb => db.CreateRoom("Alpha", "", cb));
            DatabaseTests.Await<RoomDescription>(cb => db.UpdateRoom(room.name, "Beta", "", cb));
            DatabaseTests.Await<string>(cb => db.AccessDelete("/rooms/" + room.name + "/", cb));
            Assert.True(Player.StepUntil(() => events.Count == 3));
            Assert.Equal(new[] { "added Alpha", "changed Beta", "removed Beta" }, events);

            // A Disconnect stays closed past the 3 s retry; Connect opens the socket again and the
            // server replays the rooms that exist.
            DatabaseTests.Await<RoomDescription>(cb => db.CreateRoom("Gamma", "", cb));
            Assert.True(Player.StepUntil(() => events.Count == 4));
            rooms.Disconnect();
            Assert.True(Player.StepUntil(() => !rooms.connected));
            Assert.False(Player.StepUntil(() => rooms.connected, 0.1f, 60, 10), "no reconnect after Disconnect");
            rooms.Connect();
            Assert.True(Player.StepUntil(() => rooms.connected, 0.1f, 2000), "reconnected");
            Assert.True(Player.StepUntil(() => events.Count == 5));
            Assert.Equal("added Gamma", events[4]);
        }

        [Fact]
        public void RoomsOutsideTheClientVersionAreSkipped()
        {
            db.version = 2;
            DatabaseTests.Await<bool>(cb => db.Login(DatabaseTests.Email, DatabaseTests.Password, (b, e) => cb(b, e)));
            Assert.True(Player.StepUntil(() => rooms.connected));
            var old = new RoomDescription("Old", "") { minVersion = 1, maxVersion = 1 };
            DatabaseTests.Await<RoomDescription>(cb => db.AccessPost<RoomDescription, RoomDescription>("/rooms/create/", old, cb));
            DatabaseTests.Await<RoomDescription>(cb => db.CreateRoom("Current", "", cb));
            Assert.True(Player.StepUntil(() => events.Count >= 1));
            Player.StepUntil(() => false, maxFrames: 10);
            Assert.Equal(new[] { "added Current" }, events);
        }
    }
}
