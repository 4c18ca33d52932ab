/*
 * Runs a tour over three POIs A, B and C, seeded in the hall at increasing x with the helpers of
 * PoiNavigationTests. It checks the order of visits, the dwell time between them, the progress
 * texts sent through tourProgressInfoEvent, and that turning looping off stops the tour after the
 * last POI and clears the active POI.
 */
using System.Collections.Generic;
using IxsaRa.POI;
using IxsaRa.Tests.AppStart;
using UnityEngine;
using Xunit;
using static IxsaRa.Tests.AppModules.PoiNavigationTests;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class TourTests
    {
        [Fact]
        public void TourVisitsThePoisAfterTheirDwellTimeWrapsAroundAndStopsAtTheEndWithoutLoop()
        {
            using var host = new AppStartHost();
            SeedPois(host, Poi("A", 0, Pose("Default", 1, 0)), Poi("B", 1, Pose("Default", 2, 0)), Poi("C", 2, Pose("Default", 3, 0)));
            host.Build();
            var tour = TourManager.instance;
            var progress = new List<string>();
            tour.tourProgressInfoEvent.AddListener(progress.Add);
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            Assert.True(host.Until(() => host.SceneLoaded() && POIManager.instance.GetActivePOIs().Count == 3));
            var pois = POIManager.instance;

            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "A")); // the scene opens at the first POI
            tour.StartTour();
            Assert.True(tour.GetPlayFlag());
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "B", 30)); // the tour goes on from the active POI
            // The first 100-frame wait must end before the dwell time has passed, and the second
            // one after it.
            Assert.False(host.Until(() => pois.GetActivePOI()?.poiId == "C", 100)); // dwell time 2 s
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "C", 100));
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "A", 200)); // loop: back to the first
            // The progress texts are position over count, so the wrap-around to A reports 1/3.
            Assert.Equal(new[] { "2/3", "3/3", "1/3" }, progress.GetRange(progress.Count - 3, 3));

            tour.SetLoopState(false);
            Assert.True(host.Until(() => pois.GetActivePOI()?.poiId == "C", 400));
            Assert.True(host.Until(() => !tour.GetPlayFlag(), 200)); // the end without loop stops and resets
            // After the tour resets, the active POI id reads -1.
            Assert.Equal(-1, pois.GetActivePOIID());
        }
    }
}
