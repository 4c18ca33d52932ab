/*
 * End-to-end test of scene objects against the local backend. A shelf object is stored through the
 * REST API before the start scene is built, and it is loaded into the hall once a session starts.
 * A child box is then saved twice through the editor's save button and deleted through the network
 * delete event. After each step the hall's stored object list is read back with a signed-in
 * HttpClient to check what was created, updated or removed.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using IxsaRa.SceneObjects;
using IxsaRa.SceneObjects.Editing;
using IxsaRa.Tests.AppStart;
using IxsaRa.UI;
using TelneMex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class SceneObjectTests
    {
        /// <summary>
        /// Logs in as the host's test user and puts the returned token in the client's default
        /// Authorization header, so every later request on this client is authenticated; the
        /// blocking Result calls keep the helper synchronous.
        /// </summary>
        internal static HttpClient SignedIn(AppStartHost host)
        {
            var http = new HttpClient();
            var login = new StringContent("{\"email\":\"tester@example.org\",\"password\":\"tester-password\"}", Encoding.UTF8, "application/json");
            http.DefaultRequestHeaders.Add("Authorization", "Token " + JsonNode.Parse(http.PostAsync(host.Backend.BaseUrl + "/auth/login/", login).Result.Content.ReadAsStringAsync().Result)["token"]);
            return http;
        }

        /// <summary>
        /// Reads every object stored for the hall from its obj endpoint, the path the test sets as
        /// sceneObjectsUrl.
        /// </summary>
        static JsonArray Stored(HttpClient http, AppStartHost host) =>
            JsonNode.Parse(http.GetStringAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/obj/").Result).AsArray();

        [Fact]
        public void SceneObjectsLoadFromTheBackendAndAreCreatedUpdatedAndDeletedOnSaveEvents()
        {
            using var host = new AppStartHost(editHall: hall => hall["sceneObjectsUrl"] = "obj/");
            var http = SignedIn(host);
            Assert.True(http.PostAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/obj/create/scene/",
                new StringContent("{\"type\":\"Shelf\",\"uid\":\"Shelf-1\"}", Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            var s = host.Build();
            s.NetworkGO.GetComponent<PrefabList>().prefabs.Add(Resources.Load<GameObject>("SceneObjects/Shelf")); // the scene's prefab list holds the object types
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));

            Transform shelf = null;
            Assert.True(host.Until(() => (shelf = SceneObjectManager.instance.transform.Find("Shelf-1")) != null)); // loaded by the scene's owner
            Assert.Equal("Shelf-1", shelf.GetComponent<NetworkObject>().uid.Get());

            var box = new GameObject("Box-7");
            box.transform.SetParent(shelf, false);
            var boxObject = box.AddComponent<NetworkObject>();
            boxObject.networkName = "Shelf";
            // the object editor with its save button, targeting the box
            var editor = new GameObject("Editor");
            // The editor stays inactive until its target and event are set, so ObjectDataTarget
            // and EditorSaveButton find a complete setup when Unity activates them.
            editor.SetActive(false);
            var target = editor.AddComponent<ObjectDataTarget>();
            target.targetUpdated = new UnityEvent<PropertyObject>();
            target.targetObject = boxObject;
            var save = new GameObject("Save", typeof(Button));
            save.transform.SetParent(editor.transform, false);
            save.AddComponent<EditorSaveButton>();
            editor.SetActive(true);

            save.GetComponent<Button>().onClick.Invoke(); // new: created under the shelf
            // Waiting until the box's uid reads Box-7 waits for the creation to finish before the
            // backend is queried.
            Assert.True(host.Until(() => boxObject.uid.Get() == "Box-7", 300));
            JsonNode stored = Stored(http, host).Single(o => o["uid"].ToString() == "Box-7");
            Assert.Equal("Shelf-1", stored["parent"].ToString());
            Assert.Equal("Shelf", stored["type"].ToString());

            save.GetComponent<Button>().onClick.Invoke(); // known: updated in place
            // Until with a condition that is never true just runs 30 frames, giving the update
            // time to reach the backend; a count of two shows that the second save did not create
            // a duplicate.
            host.Until(() => false, 30);
            Assert.Equal(2, Stored(http, host).Count);

            NetworkObject.deleteObjectEvent.Invoke(boxObject);
            Assert.True(host.Until(() => box == null, 300)); // destroyed once the backend confirms
            Assert.Equal(new[] { "Shelf-1" }, Stored(http, host).Select(o => o["uid"].ToString()));
        }
    }
}
