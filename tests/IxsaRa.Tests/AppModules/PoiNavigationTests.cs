using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.POI;
using IxsaRa.Tests.AppStart;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.App11
{
    [Collection("Engine")]
    public class PoiNavigationTests
    {
        /// <summary>Stores POIs of the hall in the backend as the POI editor would.</summary>
        internal static void SeedPois(AppStartHost host, params string[] pois)
        {
            var http = new HttpClient();
            var login = new StringContent("{\"email\":\"tester@example.org\",\"password\":\"tester-password\"}", Encoding.UTF8, "application/json");
            string token = JsonNode.Parse(http.PostAsync(host.Backend.BaseUrl + "/auth/login/", login).Result.Content.ReadAsStringAsync().Result)["token"].ToString();
            http.DefaultRequestHeaders.Add("Authorization", "Token " + token);
            foreach (string poi in pois)
                Assert.True(http.PostAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/pois/", new StringContent(poi, Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
        }

        internal static string Poi(string title, int order, string poses) =>
            "{\"id\":0,\"order\":" + order + ",\"poiId\":\"" + title + "\",\"dwellTime\":2,\"transitions\":[],\"description\":\"" + title + " info\",\"poses\":[" + poses + "]}";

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
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "Tank" && Vector3.Distance(platform.position, new Vector3(5, 0, 5)) < 0.01f));
            Assert.Equal(90f, platform.eulerAngles.y, 1);

            pois.SetActivePOIByIndex(0);
            Assert.True(host.Until(() => Vector3.Distance(platform.position, new Vector3(1, 0, 2)) < 0.01f));
            Assert.False(pois.SetActivePOIByTitle("Nowhere"));
        }

        [Fact]
        public void PoseForTheUsersRoleWinsOtherwiseTheDefaultRolesPose()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var poi = Newtonsoft.Json.JsonConvert.DeserializeObject<POI.POI>(Poi("Tank", 1, Pose(UserManager.instance.GetDefaultRole(), 5, 5) + "," + Pose("operator", 9, 9)));
            var pois = Object.FindAnyObjectByType<POIManager>();
            Assert.Equal(new Vector3(9, 0, 9), pois.GetPOIPose(poi, "operator").position);
            Assert.Equal(new Vector3(5, 0, 5), pois.GetPOIPose(poi, "guest").position);
            poi.poses.RemoveAt(0);
            Assert.Null(pois.GetPOIPose(poi, "guest")); // no pose for the role and no default: the user stays
        }
    }
}
