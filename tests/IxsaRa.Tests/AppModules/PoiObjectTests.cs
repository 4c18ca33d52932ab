/*
 * Posts two POI scene objects, Gate and Boiler, to the hall's scene object store, then starts a
 * session and waits for both to register with the scene PoiManager. Activating a POI moves the
 * local platform to the pose for the user's role, with the role-less pose used for a desktop user,
 * and leaves one POI active. A user with the ignore role gets no pose, while asking for the HMD
 * role by name returns Boiler's HMD pose.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using IxsaRa.Core;
using IxsaRa.SceneObjects.Poi;
using IxsaRa.Tests.AppStart;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class PoiObjectTests
    {
        /// <summary>
        /// Gate has one pose without a role, at (3, 0, 4).
        /// </summary>
        const string Gate = "{\"type\":\"Poi\",\"uid\":\"Gate\",\"order\":1,\"children\":[{\"type\":\"PoiPose\",\"uid\":\"GateDefault\",\"position\":{\"x\":3,\"y\":0,\"z\":4}}]}";
        /// <summary>
        /// Boiler has a pose without a role at (8, 0, 1) and an HMD pose at (9, 0, 9).
        /// </summary>
        const string Boiler = "{\"type\":\"Poi\",\"uid\":\"Boiler\",\"order\":2,\"children\":[{\"type\":\"PoiPose\",\"uid\":\"BoilerDefault\",\"position\":{\"x\":8,\"y\":0,\"z\":1}},"
            + "{\"type\":\"PoiPose\",\"uid\":\"BoilerHMD\",\"role\":\"HMD\",\"position\":{\"x\":9,\"y\":0,\"z\":9}}]}";

        [Fact]
        public void ScenePoisRegisterAndActivatingOneMovesTheUserToItsPoseForTheRole()
        {
            // Points the hall at the obj/ path that the objects are posted to below.
            using var host = new AppStartHost(editHall: hall => hall["sceneObjectsUrl"] = "obj/");
            var http = SceneObjectTests.SignedIn(host);
            foreach (string poi in new[] { Gate, Boiler })
                Assert.True(http.PostAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/obj/create/scene/", new StringContent(poi, Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            host.Build();
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            Assert.True(host.Until(() => host.SceneLoaded() && PoiManager.instance.GetList().Count == 2)); // each registers once the room knows it
            // By order, entrance is Gate (1) and tank is Boiler (2).
            Poi entrance = PoiManager.instance.GetList().Single(p => p.GetOrder() == 1), tank = PoiManager.instance.GetList().Single(p => p.GetOrder() == 2);
            Transform platform = UserManager.instance.GetLocalUser().GetNavigationPlatform().transform;

            tank.active.Set(true); // as the PoI list does when an entry is activated
            Assert.True(host.Until(() => Vector3.Distance(platform.position, new Vector3(8, 0, 1)) < 1e-3f)); // a desktop user takes the default pose, not the HMD one
            entrance.active.Set(true);
            Assert.True(host.Until(() => Vector3.Distance(platform.position, new Vector3(3, 0, 4)) < 1e-3f));
            // Activating Gate switched Boiler off.
            Assert.False(tank.active.Get()); // one active PoI

            UserManager.instance.GetLocalUser().SetUserRole(UserManager.instance.GetIgnorePOIRole());
            Assert.Null(tank.GetPoiPose(UserManager.instance.GetLocalUser().GetUserRole())); // this role is never moved
            // The pose found for a role is the PoiPose child, named by its uid.
            Assert.Equal("BoilerHMD", tank.GetPoiPose("HMD").name);
        }
    }
}
