/*
 * Checks POI editing in a started hall through AppStartHost. A selected POI's preview screenshot
 * is uploaded to the backend, the screenshot key saves a PNG into the disk cache, and a headset
 * start captures the preview without logging exceptions. The editing test opens the list's edit
 * mode, adds a POI, renames it and deletes the other, checking the backend's stored list each
 * time. HallWithOnePoi seeds one POI, builds the app, and waits for the lobby and then for the
 * loaded scene listing that POI, in that order.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.POI;
using IxsaRa.Tests.AppStart;
using IxsaRa.ViewingSetupModule;
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static IxsaRa.Tests.AppModules.PoiNavigationTests;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class PoiEditingTests
    {
        /// <summary>
        /// Blocks on a signed-in request and returns the "pois" array of the hall's stored POIs.
        /// </summary>
        static JsonArray StoredPois(AppStartHost host) =>
            JsonNode.Parse(SceneObjectTests.SignedIn(host).GetStringAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/pois/").Result)["pois"].AsArray();

        /// <summary>headset: the start scene's rig is a Quest with its controllers.</summary>
        static POIManager HallWithOnePoi(AppStartHost host, bool headset = false)
        {
            // One POI at order 5 with a Default pose at x 1, z 2; it is seeded before Build so the
            // scene load lists it.
            SeedPois(host, Poi("Entrance", 5, Pose("Default", 1, 2)));
            if (headset)
                host.Build(device: ViewingSetup.DeviceType.QUEST, navigation: NavigationSetupType.Type.HMD_CONTROLLERS);
            else
                host.Build();
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            // Both the loaded scene and the single seeded POI are needed before the manager is
            // returned.
            Assert.True(host.Until(() => host.SceneLoaded() && POIManager.instance.availablePOIs.Count == 1));
            return POIManager.instance;
        }

        [Fact]
        public void PreviewOfTheSelectedPoiIsUploadedAsAPictureAndTheScreenshotKeySavesOne()
        {
            using var host = new AppStartHost();
            var pois = HallWithOnePoi(host);

            // Selection comes first because the preview belongs to the selected POI.
            pois.SetSelectedPOI(pois.availablePOIs[0]);
            var shot = pois.CapturePreviewScreenshot();
            Assert.True(host.Until(() => shot.IsCompleted));
            Assert.True(shot.Result);
            // Reads the image back through the POI's upload path to show the preview was stored.
            byte[] preview = SceneObjectTests.SignedIn(host).GetByteArrayAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/pois/" + pois.availablePOIs[0].id + "/upload/image/").Result;
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, preview.Take(2)); // a JPEG

            string folder = Path.Combine(DataCacheManager.instance.diskCachePath, "screenshots");
            CameraPathManagerTests.Press(host.Scene, "ScreenshotKey");
            Assert.Single(Directory.GetFiles(folder, "Screenshot_*.png"));
        }

        [Fact]
        public void AHeadsetStartReachesTheSceneWithoutExceptionsAndUploadsAPoiPreviewFromTheHeadCamera()
        {
            using var host = new AppStartHost();
            var exceptions = new System.Collections.Generic.List<string>();
            // Only log entries of type Exception are collected, and the handler is removed in
            // finally so later tests are not recorded.
            UnityEngine.Application.LogCallback record = (text, stack, type) => { if (type == UnityEngine.LogType.Exception) exceptions.Add(text); };
            UnityEngine.Application.logMessageReceived += record;
            try
            {
                var pois = HallWithOnePoi(host, headset: true);
                pois.SetSelectedPOI(pois.availablePOIs[0]);
                var shot = pois.CapturePreviewScreenshot();
                Assert.True(host.Until(() => shot.IsCompleted));
                Assert.True(shot.Result);
                // On the headset rig the main camera is the head camera, which the preview was
                // taken from.
                Assert.Equal("Head", UnityEngine.Camera.main.name);
                Assert.Empty(exceptions);
            }
            finally { UnityEngine.Application.logMessageReceived -= record; }
        }

        [Fact]
        public void ThePoiListOpensItsEditingMenuWhichAddsUpdatesAndDeletesPoisInTheBackend()
        {
            // Marking the hall editable in the backend makes the POI list offer its edit toggle.
            using var host = new AppStartHost(editHall: h => h["editable"] = true);
            var pois = HallWithOnePoi(host);
            Transform list = POISelectionMenu.instance.transform.Find("POIList");
            Assert.True(list.Find("Toggle_EditMode").gameObject.activeSelf); // offered in an editable scene
            // Turning the toggle on opens the editing menu.
            list.Find("Toggle_EditMode").GetComponent<Toggle>().isOn = true;
            Transform editing = POIEditingMenu.instance.transform;
            Assert.True(POIEditingMenu.instance.IsEnabled());

            editing.Find("Button_AddPOI").GetComponent<Button>().onClick.Invoke();
            Assert.True(host.Until(() => pois.availablePOIs.Count == 2));
            // With Entrance at order 5, the added POI gets 5 + 10 = 15.
            Assert.Equal(15, pois.availablePOIs[1].order); // ten after the highest order
            Assert.Equal("New POI", editing.Find("Inputfield_Title").GetComponent<UIInputField>().GetText()); // the new POI is selected
            var title = editing.Find("Inputfield_Title").GetComponentInChildren<TMP_InputField>();
            title.text = "Tank";
            // The title is saved on deselect, so the event is raised after the text is set; the
            // stored poiId then becomes Tank.
            title.onDeselect.Invoke("Tank");
            Assert.True(host.Until(() => StoredPois(host).Any(p => p["poiId"].ToString() == "Tank")));

            UnityEngine.StandIn.Player.Step(1f); // a single click, not the second of a double click
            // Entrance at order 5 lists before Tank at order 15, so the first entry selects
            // Entrance.
            list.Find("POIListView/Viewport/Content").GetChild(0).GetComponent<Button>().onClick.Invoke(); // the list's first entry
            Assert.True(host.Until(() => pois.selectedPOI?.poiId == "Entrance"));
            // Deleting goes through the dialog: open it, then confirm.
            editing.Find("Button_OpenDeleteDialog").GetComponent<Button>().onClick.Invoke();
            editing.Find("DeleteDialog/Button_ConfirmDelete").GetComponent<Button>().onClick.Invoke();
            Assert.True(host.Until(() => pois.availablePOIs.Count == 1));
            // Only Tank is left in the backend once Entrance is deleted.
            Assert.Equal(new[] { "Tank" }, StoredPois(host).Select(p => p["poiId"].ToString()));
        }
    }
}
