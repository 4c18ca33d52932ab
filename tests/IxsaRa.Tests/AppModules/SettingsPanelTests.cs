/*
 * Opens each tab of the settings menu through the settings tool in a ToolRig and works its
 * controls as a user would: slider values, toggle states, input field text and button clicks on
 * children found by name. Each test then reads the effect back from the managers the panel writes
 * to, and for some controls also from PlayerPrefs or the panel's own displayed text. The child
 * paths are the names in the menu prefab, so renaming a prefab child breaks these lookups.
 */
using System.Linq;
using IxsaRa.Core;
using IxsaRa.OldUI;
using IxsaRa.Tests.Tools;
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class SettingsPanelTests
    {
        /// <summary>The tab of the settings menu (as its prefab holds it) once the settings tool opened the menu.</summary>
        static Transform OpenTab<T>(ToolRig rig) where T : SettingsPanel
        {
            rig.Select<SettingsTool>();
            // Single throws if the tab is missing or appears twice, so this lookup also checks
            // that selecting the tool opened exactly one such tab.
            return Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single().transform;
        }

        [Fact]
        public void NavigationTabSetsSteeringSpeedNavigationGroupAndInviteAcceptance()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<NavigationSettingsPanel>(rig);
            var platform = UserManager.instance.GetLocalUser().GetNavigationPlatform();

            open.Find("Slider_translationVelocity/Slider").GetComponent<Slider>().value = 6;
            // The value 6 must reach the steering component, the TranslationVelocity preference
            // and the label, whose text shows it without decimals.
            rig.Step(2);
            Assert.Equal(6f, platform.GetComponentInChildren<IxsaRa.Navigation.Steering>().transVel);
            Assert.Equal(6f, PlayerPrefs.GetFloat("TranslationVelocity"));
            Assert.Equal("Translation Velocity [m/sec]: 6", open.Find("Slider_translationVelocity").GetComponent<UISlider>().GetText());
            open.Find("Toggle_TeleportSupport").GetComponent<Toggle>().isOn = false;
            // Unlike the slider above, the toggle and input field changes are checked with no
            // frame step, so their effects must apply inside the change callbacks.
            Assert.False(platform.GetComponent<IxsaRa.Navigation.NavigationBaseClass>().teleportSupportFlag);
            open.Find("Inputfield_NavigationGroup").GetComponentInChildren<TMP_InputField>().text = "Team B";
            Assert.Equal("Team B", UserManager.instance.GetLocalUser().GetNavigationGroup());
            open.Find("Toggle_OnetimeInviteConsentAccept").GetComponent<Toggle>().isOn = true;
            Assert.Equal(NetworkNavigationInvitePose.AcceptanceType.CONSENT, NavigationInviteManager.instance.GetAcceptanceTypeForOnetimeInvite());
            open.Find("Toggle_continuousInvite").GetComponent<Toggle>().isOn = true;
            Assert.True(NavigationInviteManager.instance.ContinuousInviteIsEnabled());
            open.Find("Text_inviteFrontalOffset/Slider").GetComponent<Slider>().value = 1.5f;
            Assert.Equal(1.5f, NavigationInviteManager.instance.GetInviteFrontalOffset());
        }

        [Fact]
        public void GeneralTabSetsFieldOfViewClipPlanesVolumeAndLabelVisibility()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<GeneralSettingsPanel>(rig);
            var view = UserManager.instance.GetLocalUser().GetViewingSetup();

            open.Find("Slider_FoV/Slider").GetComponent<Slider>().value = 75;
            Assert.Equal(75f, view.GetFoV());
            // Both the viewing setup's stored value and the first camera's field of view must
            // follow the slider.
            Assert.Equal(75f, view.GetCameraGO(0).GetComponent<Camera>().fieldOfView);
            open.Find("Slider_farPlane/Slider").GetComponent<Slider>().value = 2000; // beyond the panel's range: 1000 m
            Assert.Equal(1000f, view.GetFarClip());
            open.Find("Slider_SceneContentVolume/Slider").GetComponent<Slider>().value = 0.4f;
            Assert.Equal(0.4f, AudioContent.AudioContentManager.instance.GetSceneContentVolume());
            open.Find("Toggle_LabelsOff").GetComponent<Toggle>().isOn = true;
            Assert.Equal(AnnotationsManager.VisibilityState.Off, LabelAnnotationsManager.instance.GetVisibilityState());
            // Only the prefix of the module version text is checked, so version numbers can change
            // without breaking the test.
            Assert.StartsWith("IxsaRa: ", open.Find("Text_ModuleVersions").GetComponent<UIText>().GetText());
            open.Find("Button_OpenPerformanceTool").GetComponent<Button>().onClick.Invoke();
            // FindAnyObjectByType searches the whole scene, so the test does not depend on where
            // the button places the performance tool.
            Assert.NotNull(Object.FindAnyObjectByType<IxsaRa.Utility.PerformanceTool>());
        }

        [Fact]
        public void QualityTabSetsShadowsAndAntiAliasingAndShowsThatCullingIsOff()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<QualitySettingsPanel>(rig);
            rig.Step(2);

            // Slider positions map to enum values: position 2 gives soft shadows and position 3
            // gives 8x MSAA.
            open.Find("Slider_shadowType/Slider").GetComponent<Slider>().value = 2;
            Assert.Equal(LightingAndVisualizationManager.ShadowType.SOFT, LightingAndVisualizationManager.instance.GetShadowType());
            open.Find("Slider_antiAliasing/Slider").GetComponent<Slider>().value = 3;
            Assert.Equal(LightingAndVisualizationManager.AntiAliasing.MSAA8x, LightingAndVisualizationManager.instance.GetAntiAliasing());
            // With no PVS running in the rig, the statistics text starts with the not-running
            // notice.
            Assert.StartsWith("PVS not running!", open.Find("Text_statistics").GetComponent<UIText>().GetText());
        }

        [Fact]
        public void NetworkTabSetsVoiceOptionsAndShowsTheServerWithoutItsQuery()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<NetworkSettingsPanel>(rig);
            rig.Step(10);

            open.Find("Toggle_mute").GetComponent<Toggle>().isOn = true;
            Assert.True(global::TelneMex.VoiceManager.instance.mute);
            // The mute state is stored as an int preference, 1 meaning muted.
            Assert.Equal(1, PlayerPrefs.GetInt("Voice.mute"));
            var muteGroup = open.Find("InputField_muteGroup").GetComponentInChildren<TMP_InputField>();
            muteGroup.onSelect.Invoke(""); // the user selects the field (it becomes theirs), then types
            // The text is set only after IsOwnedByMe reports ownership, which is waited for up to
            // 100 frames.
            Assert.True(rig.Host.Until(() => open.Find("InputField_muteGroup").GetComponent<UIInputField>().IsOwnedByMe(), 100));
            muteGroup.text = "Hall";
            Assert.Equal("Hall", global::TelneMex.VoiceManager.instance.muteGroup);
            string status = open.Find("NetworkText_statistics").GetComponent<UIText>().GetText();
            // The status names the room server's WebSocket address, whose port changes from run to
            // run, so only the prefix is compared.
            Assert.StartsWith("Network Connected: True\nServer Address: ws://127.0.0.1:", status);
            Assert.DoesNotContain("token", status); // the query with the access token is cut off
        }

        [Fact]
        public void UserTabOfTheSettingsMenuShowsAndChangesAliasColourAndRole()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<UserSettingsPanel>(rig);
            TMP_InputField Tmp(string name) => open.Find(name).GetComponentInChildren<TMP_InputField>();
            // The name shown is the username of the host's test user.
            Assert.Equal("tester", open.Find("Inputfield_UserName").GetComponent<UIInputField>().GetText());

            Tmp("Inputfield_UserAlias").text = "Ada"; // typing
            Assert.Equal("Ada", UserManager.instance.GetLocalUser().GetUserAlias());
            Tmp("Inputfield_AvatarColor").text = "#00FF00";
            Assert.Equal(Color.green, UserManager.instance.GetLocalUser().GetUserColor());
            // A colour text that is not yet a complete hex colour leaves the current colour as it
            // is.
            Tmp("Inputfield_AvatarColor").text = "#00FF0"; // half typed: kept
            Assert.Equal(Color.green, UserManager.instance.GetLocalUser().GetUserColor());
            open.Find("Button_NextRole").GetComponent<Button>().onClick.Invoke();
            // One press of Next Role moves the local user to HMD, and the role label follows.
            Assert.Equal("HMD", UserManager.instance.GetLocalUser().GetUserRole());
            Assert.Equal("HMD", open.Find("Text_Role").GetComponent<UIText>().GetText());
        }
    }
}
