using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxsaRa.Backend;
using IxsaRa.Database;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.Database
{
    [Serializable]
    public class Note
    {
        public string id;
        public string text;
    }

    /// <summary>REST client (018) against the backend stand-in, started in-process on a free loopback port.</summary>
    [Collection("Engine")]
    public class DatabaseTests : IDisposable
    {
        internal const string Email = "tester@example.org", Password = "tester-password";
        readonly BackendServer backend;
        readonly IxsaRa.Database.Database db;

        public DatabaseTests()
        {
            Player.Reset();
            backend = BackendServer.Start(0, Path.Combine(AppContext.BaseDirectory, "settings.json"));
            db = new GameObject("Database").AddComponent<IxsaRa.Database.Database>();
            db.restApiBase = backend.BaseUrl;
        }

        public void Dispose()
        {
            Player.Reset();
            backend.Dispose();
        }

        /// <summary>Steps frames until the callback has delivered its (data, error) pair.</summary>
        internal static (T data, string error) Await<T>(Action<Action<T, string>> call)
        {
            bool done = false;
            T data = default;
            string error = null;
            call((d, e) => { data = d; error = e; done = true; });
            Assert.True(Player.StepUntil(() => done), "no callback");
            return (data, error);
        }

        void Login()
        {
            var (ok, error) = Await<bool>(cb => db.Login(Email, Password, (b, e) => cb(b, e)));
            Assert.True(ok, error);
        }

        [Fact]
        public void LoginThenRoomsScenesReleaseAndUpload()
        {
            Login();
            Assert.Equal("tester", db.userData.username);
            Assert.StartsWith("Token ", db.GetAuthString());

            var (created, error) = Await<RoomDescription>(cb => db.CreateRoom("Design review", "Weekly", cb));
            Assert.Null(error);
            Assert.Equal(db.version, created.minVersion);
            var (updated, _) = Await<RoomDescription>(cb => db.UpdateRoom(created.name, "Design review 2", "Monthly", cb));
            Assert.Equal("Monthly", updated.description);
            var (rooms, _) = Await<List<RoomDescription>>(cb => db.GetRoomList(cb));
            Assert.Contains(rooms, r => r.name == created.name && r.title == "Design review 2");

            var (scenes, _) = Await<SceneList>(cb => db.GetSceneList(cb));
            Assert.Equal(new[] { "Test Hall" }, scenes.list.ConvertAll(s => s.name));
            var (sceneJson, _) = Await<string>(cb => db.AccessGet("/scenes/" + scenes.list[0].id + "/", cb));
            Assert.Contains("Test Hall", sceneJson);

            var (release, _) = Await<AppRelease>(cb => db.GetAppRelease("ixsara", "windows", cb));
            Assert.Equal("1.1.0", release.version);

            var (uploadResponse, uploadError) = Await<string>(cb => db.UploadFile("/uploads/a.bin", new byte[] { 1, 2, 3 }, cb));
            Assert.Null(uploadError);
            var (stored, _) = Await<string>(cb => db.AccessGet("/uploads/a.bin", cb));
            Assert.Equal(Encoding.UTF8.GetString(new byte[] { 1, 2, 3 }), stored);
        }

        [Fact]
        public void GenericCrudThroughRestAndThingDatabases()
        {
            Login();
            var rest = new RESTDatabase<Note>(db, "/api/scenes/s1/note/");
            var (added, _) = Await<Note>(cb => rest.Add(new Note { text = "a" }, cb));
            Assert.False(string.IsNullOrEmpty(added.id));
            Await<Note>(cb => rest.Update(added.id, new Note { id = added.id, text = "b" }, cb));
            var (list, _) = Await<RESTObjectList<Note>>(cb => rest.List(cb));
            Assert.Equal("b", Assert.Single(list.list).text);
            Await<string>(cb => rest.Delete(added.id, cb));
            var (missing, error) = Await<Note>(cb => rest.Get(added.id, cb));
            Assert.Null(missing);
            Assert.Contains("404", error);

            var things = new ThingDatabase<Note>(db, "/scenes/s1/things/tour/");
            var (thing, _) = Await<Note>(cb => things.Add(new Note { text = "tour" }, cb));
            var (got, _) = Await<Note>(cb => things.Get(thing.id, cb));
            Assert.Equal("tour", got.text);
            Await<string>(cb => things.Delete(thing.id, cb));
            var (none, _) = Await<ThingList<Note>>(cb => things.List(cb));
            Assert.Empty(none.list);
        }

        [Fact]
        public void WithoutLoginEveryAccessFailsAtOnce()
        {
            string error = null;
            db.AccessGet("/rooms/", (r, e) => error = e);
            Assert.Equal("Not logged in", error);
            var task = db.Get("/rooms/");
            Assert.Equal("Not logged in /rooms/", task.Exception.InnerException.Message);
        }

        [Fact]
        public void ServerErrorsReachTheCallbackWithTheirDetail()
        {
            var (ok, loginError) = Await<bool>(cb => db.Login(Email, "wrong", (b, e) => cb(b, e)));
            Assert.False(ok);
            Assert.Contains("Unable to log in", loginError);

            Login();
            var (room, error) = Await<RoomDescription>(cb => db.GetRoomDescription("no-such-room", cb));
            Assert.Null(room);
            Assert.Equal("HTTP/1.1 404 Not Found: Not found.", error);

            var (_, logoutError) = Await<bool>(cb => db.Logout((b, e) => cb(b, e)));
            Assert.Null(logoutError);
            Assert.False(db.IsLoggedIn());
        }
    }
}
