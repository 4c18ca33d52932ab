/*
 * Checks how the POI manager loads POIs from the backend and moves the local user's navigation
 * platform to the POI's pose for the user's role. SeedPois, Poi and Pose build and post POI JSON,
 * and other test classes import them statically. The tests cover activation by title and index,
 * and the Start POI made on entering an empty editable hall and reused on re-entry. They also
 * cover the navigation reset key, saving a role pose, playing a recorded camera flight between two
 * POIs, and GetPOIPose's role fallback. Moves are animated, so positions are polled with
 * host.Until.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using IxsaRa.CameraExtensions;
using IxsaRa.Core;
using IxsaRa.POI;
using IxsaRa.Tests.AppStart;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class PoiNavigationTests
    {
        /// <summary>Stores POIs of the hall in the backend as the POI editor would.</summary>
        internal static void SeedPois(AppStartHost host, params string[] pois)
        {
            // Each POST must succeed, so a rejected POI fails the test at seeding.
            var http = SceneObjectTests.SignedIn(host);
            foreach (string poi in pois)
                Assert.True(http.PostAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/pois/", new StringContent(poi, Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
        }

        /// <summary>
        /// Builds the POST body. The description is the title plus " info", the dwell time is 2,
        /// there are no transitions, and the given pose objects are joined into the poses array.
        /// </summary>
        internal static string Poi(string title, int order, string poses) =>
            "{\"id\":0,\"order\":" + order + ",\"poiId\":\"" + title + "\",\"dwellTime\":2,\"transitions\":[],\"description\":\"" + title + " info\",\"poses\":[" + poses + "]}";

        /// <summary>
        /// A pose on the floor (y 0) at x, z, turned 90° about y, with scale 1.
        /// </summary>
        internal static string Pose(string role, float x, float z) =>
            "{\"role\":\"" + role + "\",\"position\":{\"x\":" + x + ",\"y\":0,\"z\":" + z + "},\"rotation\":{\"x\":0,\"y\":90,\"z\":0},\"scale\":1}";

        [Fact]
        public void PoisComeFromTheBackendAndActivatingOneMovesTheUserToTheirRolePose()
        {
            using var host = new AppStartHost();
            SeedPois(host,
                Poi("Entrance", 0, Pose("Default", 1, 2)),
                Poi("Tank", 1, Pose("Default", 5, 5) + "," + Pose("operator", 9, 9)));
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));
            var pois = POIManager.instance;
            Assert.True(host.Until(() => pois.availablePOIs.Count == 2));

            Assert.True(pois.SetActivePOIByTitle("Tank"));
            var platform = UserManager.instance.GetLocalUser().GetNavigationPlatform().transform;
            // The move is animated, so the active POI and the position are polled together.
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "Tank" && Vector3.Distance(platform.position, new Vector3(5, 0, 5)) < 0.01f));
            Assert.Equal(90f, platform.eulerAngles.y, 1);

            // Index 0 is Entrance, order 0, so the user moves to (1, 0, 2).
            pois.SetActivePOIByIndex(0);
            Assert.True(host.Until(() => Vector3.Distance(platform.position, new Vector3(1, 0, 2)) < 0.01f));
            // An unknown title returns false and leaves the active POI alone.
            Assert.False(pois.SetActivePOIByTitle("Nowhere"));
        }

        static Transform Platform => UserManager.instance.GetLocalUser().GetNavigationPlatform().transform;

        /// <summary>
        /// One centimetre of tolerance for positions reached by animation.
        /// </summary>
        static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.01f;

        /// <summary>The user enters the empty, editable hall: the app makes the "Start" POI with the user's pose (listed again by the backend).</summary>
        static POIPose EmptyHallsStartPoi(AppStartHost host)
        {
            // The hall has no POIs, so entering makes Start from the user's pose; the wait needs
            // both the listing and its single pose.
            host.EnterHall();
            var pois = POIManager.instance;
            Assert.True(host.Until(() => pois.availablePOIs.Count == 1 && pois.availablePOIs[0].poses?.Count == 1));
            Assert.Equal("Start", pois.availablePOIs[0].poiId);
            POIPose start = pois.availablePOIs[0].poses[0];
            host.Until(() => false, 160); // the centring on the scene, animated for 2.5 s, ends after the pose is taken
            // Moving 7 m off on x and z makes a later return to the pose observable.
            Platform.position = start.position + new Vector3(7, 0, 7); // the user walks off
            return start;
        }

        [Fact]
        public void EnteringTheEmptySceneAgainPutsTheUserAtTheStartPoisPose()
        {
            // A second scene, the yard, lets the user leave the hall and come back.
            using var host = new AppStartHost(yard: true, editHall: h => h["editable"] = true);
            POIPose start = EmptyHallsStartPoi(host);
            host.Scene.SceneManager.SetActiveSceneID(AppStartHost.YardId);
            Assert.True(host.Until(() => host.SceneLoaded() && host.Scene.SceneManager.GetActiveSceneDescription().sceneName == "Test Yard"));
            System.Threading.Thread.Sleep(600); // past the ownership debounce
            host.Scene.SceneManager.SetActiveSceneID(AppStartHost.HallId);
            // Re-entering must make Start active and put the user back on its pose.
            Assert.True(host.Until(() => host.SceneLoaded() && host.Scene.SceneManager.GetActiveSceneDescription().sceneName == "Test Hall"
                && POIManager.instance.GetActivePOI()?.poiId == "Start" && Near(Platform.position, start.position)));
            Assert.Single(POIManager.instance.availablePOIs); // no second "Start"
        }

        [Fact]
        public void TheNavigationResetKeyTakesTheUserBackToTheFirstPoi()
        {
            using var host = new AppStartHost(editHall: h => h["editable"] = true);
            POIPose start = EmptyHallsStartPoi(host);
            // The key leads to the first POI, here the only one, Start.
            CameraPathManagerTests.Press(host.Scene, "NavigationResetKey");
            Assert.True(host.Until(() => Near(Platform.position, start.position)));
        }

        [Fact]
        public void APoseSavedForTheUsersRoleReplacesThatRolesPoseAndActivatingThePoiTakesTheUserThere()
        {
            using var host = new AppStartHost();
            SeedPois(host, Poi("Entrance", 0, Pose("Default", 1, 2)), Poi("Tank", 1, Pose("Default", 5, 5)));
            host.EnterHall();
            var pois = POIManager.instance;
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "Entrance"));
            // The role is set once Entrance is active, so the saves below belong to the operator
            // role.
            UserManager.instance.GetLocalUser().SetUserRole("operator");
            pois.SetSelectedPOI(pois.GetPOIByPOIId("Tank"));
            foreach (float x in new[] { 7f, 8f })
            {
                Platform.position = new Vector3(x, 0, 9);
                // Each save for the same role and POI replaces the previous pose, so the second
                // one, x 8, is kept.
                var saved = pois.CreateOrUpdatePOIPose();
                Assert.True(host.Until(() => saved.IsCompleted) && saved.Result);
            }
            // listed again with the operator's pose in place of the first one; the reload took the owner to the first POI
            Assert.True(host.Until(() => pois.GetPOIByPOIId("Tank").poses.Count == 2 && pois.GetPOIByPOIId("Tank").poses.Any(p => p.role == "operator" && p.position.x == 8)
                && Near(Platform.position, new Vector3(1, 0, 2))));
            // As operator, Tank resolves to the saved pose at (8, 0, 9) rather than its Default at
            // (5, 0, 5).
            Assert.True(pois.SetActivePOIByTitle("Tank"));
            Assert.True(host.Until(() => Near(Platform.position, new Vector3(8, 0, 9))));
        }

        [Fact]
        public void ACameraFlightRecordedBetweenTwoPoisIsPlayedOnTheNextChangeBetweenThem()
        {
            using var host = new AppStartHost();
            SeedPois(host, Poi("Entrance", 0, Pose("Default", 1, 2)), Poi("Tank", 1, Pose("Default", 5, 5)));
            var s = host.EnterHall(ViewingSetup.DeviceType.QUEST, NavigationSetupType.Type.HMD_CONTROLLERS); // camera paths are recorded on headsets
            var pois = POIManager.instance;
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "Entrance"));
            var paths = CameraExtensionsManager.instance;
            // Edit mode lets the keyframe key record the platform's pose; two are saved, at x 10
            // and x 20.
            paths.SetEditActive(true);
            foreach (float x in new[] { 10f, 20f })
            {
                Platform.position = new Vector3(x, 0, 0);
                CameraPathManagerTests.Press(s, "SaveCameraKeyframe");
            }
            paths.SetTime(0.5f);
            // Stores the generated path as the transition from Entrance to Tank.
            pois.CreateOrUpdatePOIAnimation(pois.GetPOIByPOIId("Entrance"), pois.GetPOIByPOIId("Tank"), paths.GetMovementController().GeneratePath());
            // saved, listed with the Entrance POI after the reload (which takes the owner back there)
            Assert.True(host.Until(() => pois.GetActivePOI()?.transitions.Count == 1 && Near(Platform.position, new Vector3(1, 0, 2))));
            // Kept to check below that the path was loaded under this URL.
            string url = pois.GetActivePOI().transitions[0].cameraPathUrl;
            paths.SetEditActive(false);

            // farthest keeps the largest x seen. A direct move from x 1 to x 5 never passes 15, so
            // exceeding it shows that the flight through x 10 and 20 played before arriving at
            // Tank.
            float farthest = 0;
            Assert.True(pois.SetActivePOIByTitle("Tank"));
            Assert.True(host.Until(() => { farthest = Mathf.Max(farthest, Platform.position.x); return farthest > 15 && Near(Platform.position, new Vector3(5, 0, 5)); }));
            Assert.True(paths.GetCameraPathsDict().ContainsKey(url)); // fetched from the backend
        }

        [Fact]
        public void PoseForTheUsersRoleWinsOtherwiseTheDefaultRolesPose()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            // Built straight from JSON without the backend; the first pose has the manager's
            // default role.
            var poi = Newtonsoft.Json.JsonConvert.DeserializeObject<POI.POI>(Poi("Tank", 1, Pose(UserManager.instance.GetDefaultRole(), 5, 5) + "," + Pose("operator", 9, 9)));
            var pois = Object.FindAnyObjectByType<POIManager>();
            Assert.Equal(new Vector3(9, 0, 9), pois.GetPOIPose(poi, "operator").position);
            // There is no guest pose, so the default role's pose is used.
            Assert.Equal(new Vector3(5, 0, 5), pois.GetPOIPose(poi, "guest").position);
            poi.poses.RemoveAt(0);
            Assert.Null(pois.GetPOIPose(poi, "guest")); // no pose for the role and no default: the user stays
        }
    }
}
