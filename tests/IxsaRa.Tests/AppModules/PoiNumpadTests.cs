/*
 * Types digits on the POI selection keys in a hall with three seeded POIs, A, B and C, at indexes
 * 0 to 2. The digits typed together must pick the POI with that index once typing pauses.
 */
using IxsaRa.POI;
using IxsaRa.Tests.AppStart;
using UnityEngine.StandIn;
using Xunit;
using static IxsaRa.Tests.AppModules.PoiNavigationTests;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class PoiNumpadTests
    {
        [Fact]
        public void DigitsTypedWithin0_6SecondsSelectThePoiWithThatIndex()
        {
            using var host = new AppStartHost();
            SeedPois(host, Poi("A", 0, Pose("Default", 1, 0)), Poi("B", 1, Pose("Default", 2, 0)), Poi("C", 2, Pose("Default", 3, 0)));
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            var pois = POIManager.instance;
            Assert.True(host.Until(() => host.SceneLoaded() && pois.GetActivePOI()?.poiId == "A"));

            // Each digit is a press and a release 0.1 s apart, 0.2 s a digit, so consecutive
            // digits fall inside the 0.6 s window.
            void Type(string digits)
            {
                foreach (char d in digits)
                {
                    var key = s.Actions.FindAction("PoiSelection_Key" + d);
                    key.Press(); Player.Step(0.1f); key.Release(); Player.Step(0.1f);
                }
            }

            Type("2");
            Assert.Equal("A", pois.GetActivePOI().poiId); // still waiting for more digits
            // "2" selects index 2, which is C, only after the wait ends.
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "C", 60));
            Type("10"); // index 10 does not exist: nothing changes
            host.Until(() => false, 60);
            Assert.Equal("C", pois.GetActivePOI().poiId);
            // "01" reads as index 1, which is B.
            Type("01");
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "B", 60));
        }
    }
}
