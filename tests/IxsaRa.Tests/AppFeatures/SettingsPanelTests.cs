/*
 * Checks settings panels in the running app. A version notice opens after login when a newer
 * release is reported, and its download button opens the release URL. A release without an
 * absolute URL shows no notice. On a headset, the collocation page enables its controls, mirrors
 * the world-lock visualization flag and resets the anchors. A menu style editor registers its
 * style with the menu manager on activation.
 */
using System.Collections.Generic;
using System.Linq;
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.ViewingSetupModule;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using WorldLock;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Settings panels of the running app (the start scene's version notice; the settings menu's collocation page).</summary>
    [Collection("Engine")]
    public class SettingsPanelTests
    {
        /// <summary>
        /// The notice opens only for a release that has an absolute download URL.
        /// </summary>
        [Fact]
        public void NewReleaseAfterLoginOpensTheNoticeWhoseButtonOpensTheDownload()
        {
            using var host = new AppStartHost();
            host.Build();
            GameObject notice = SceneFields.InactiveRoot("VersionUpdate");
            GameObject panel = notice.Child("Panel");
            var version = panel.Child("Version").AddComponent<TextMeshProUGUI>();
            Button close = panel.Child("Close").AddComponent<Button>(), download = panel.Child("Download").AddComponent<Button>();
            // The panel, version text and buttons are handed over as lists through the private
            // fields.
            var ui = notice.AddComponent<VersionUpdateUI>().With("genericDownloadText", "see the portal").With("updatePanel", new List<GameObject> { panel })
                .With("versionLink", new List<TMP_Text> { version }).With("closeButton", new List<Button> { close }).With("downloadButton", new List<Button> { download });
            notice.SetActive(true);
            Assert.False(panel.activeSelf);

            // The panel opens once release 9.9.9 is reported after the host's login.
            Assert.True(host.Until(() => panel.activeSelf));
            Assert.Equal("9.9.9", version.text);
            download.onClick.Invoke();
            // The URL the download opens is read back from Application.OpenedUrls.
            Assert.Equal("http://127.0.0.1/ixsara-9.9.9.zip", Application.OpenedUrls.Last());
            close.onClick.Invoke();
            Assert.False(panel.activeSelf);

            ui.SetNewVersion(new AppRelease { version = "10.0.0", url = "ixsara-10.zip" }); // no absolute URL: no notice
            Assert.False(panel.activeSelf || download.interactable);
            // When there is no notice, the version text falls back to genericDownloadText.
            Assert.Equal("see the portal", version.text);
        }

        [Fact]
        public void CollocationPageOnAHeadsetShowsTheWorldLockAndResetsItsAnchors()
        {
            using var host = new AppStartHost();
            host.EnterHall(ViewingSetup.DeviceType.QUEST, NavigationSetupType.Type.HMD_CONTROLLERS); // a headset start
            // The AR session reports Tracking, so the world-lock coordinator can initialize.
            new GameObject("AR Session").AddComponent<ARSession>().subsystem.trackingState = TrackingState.Tracking;
            GameObject worldLock = SceneFields.InactiveRoot("WorldLock");
            var anchors = worldLock.AddComponent<ARAnchorManager>();
            var coordinator = worldLock.AddComponent<WorldLockCoordinator>().With("anchorManager", anchors);
            worldLock.SetActive(true);
            Assert.True(host.Until(() => coordinator.IsInitialized, 300));
            // An anchor named "table" is created at (1,0,2), and the world reference is then set
            // to the same pose, so the reset below has records and a non-zero reference to clear.
            var table = coordinator.CreateAnchorAsync(new Vector3(1, 0, 2), Quaternion.identity, "table");
            Assert.True(host.Until(() => table.IsCompleted, 300));
            coordinator.SetWorldReference(new Vector3(1, 0, 2), Quaternion.identity);

            GameObject page = SceneFields.InactiveRoot("Collocation");
            Button create = page.Child("Button_CreateAnchor").AddComponent<Button>(), reset = page.Child("Button_ResetAnchors").AddComponent<Button>();
            var show = page.Child("Toggle_WorldLockVisualization").AddComponent<Toggle>();
            var settings = page.AddComponent<CollocationSettingsPanel>();
            page.SetActive(true);
            settings.initialize = true; // the settings menu opens the page
            // The condition never holds, so this just steps two frames for the page to initialize.
            host.Until(() => false, 2);
            Assert.True(create.interactable && reset.interactable && show.interactable);

            // Flipping the toggle to the opposite of the coordinator's flag must update the flag
            // to match.
            show.isOn = !coordinator.GetVisualizationFlag();
            Assert.Equal(show.isOn, coordinator.GetVisualizationFlag());
            reset.onClick.Invoke();
            // Reset removes every anchor record and moves the world reference back to the origin.
            Assert.True(host.Until(() => coordinator.Records.Count == 0 && coordinator.WorldReference.position == Vector3.zero, 300));
        }

        [Fact]
        public void MenuStyleEditorRegistersAndSelectsItsStyleWithTheMenuManager()
        {
            using var host = new AppStartHost();
            host.Build();
            GameObject go = SceneFields.InactiveRoot("MenuStyleEditor");
            var editor = go.AddComponent<MenuStyleEditor>().With("manager", MenuManager.instance);
            // The path points at a folder with no saved styles.
            editor.path = System.IO.Path.Combine(host.Dir, "no-styles"); // no saved styles yet
            editor.styleName = "Night";
            editor.style = new IxsaRa.OldUI.MenuStyle { backgroundColor = Color.black };
            IxsaRa.OldUI.MenuStyle shown = null;
            MenuManager.instance.activeMenuStyleChanged.AddListener(s => shown = s);
            go.SetActive(true);
            // On activation the editor's own style instance becomes the active menu style and is
            // passed to the activeMenuStyleChanged listeners.
            Assert.Same(editor.style, MenuManager.instance.GetActiveMenuStyle());
            Assert.Same(editor.style, shown);
        }
    }
}
