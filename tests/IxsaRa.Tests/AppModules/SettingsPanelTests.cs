using System.Linq;
using IxsaRa.Core;
using IxsaRa.OldUI;
using IxsaRa.Tests.Tools;
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.App11
{
    [Collection("Engine")]
    public class SettingsPanelTests
    {
        static GameObject Child(Transform parent, string name, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A labelled input field of the old UI kit: the wrapper and its TMP field.</summary>
        static void Field(Transform panel, string name)
        {
            var wrapper = Child(panel, name);
            Child(wrapper.transform, "InputField (TMP)", typeof(TMP_InputField));
            wrapper.AddComponent<UIInputField>();
        }

        static void Text(Transform panel, string name)
        {
            var wrapper = Child(panel, name);
            Child(wrapper.transform, "Text", typeof(TextMeshProUGUI));
            wrapper.AddComponent<UIText>();
        }

        static void Slider(Transform panel, string name)
        {
            var wrapper = Child(panel, name);
            wrapper.SetActive(false);
            Child(wrapper.transform, "Text", typeof(TextMeshProUGUI));
            Child(wrapper.transform, "Slider", typeof(Slider)).GetComponent<Slider>().maxValue = 10;
            var slider = wrapper.AddComponent<UISlider>();
            slider.minimumValueText = Child(wrapper.transform, "Min", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            slider.maximumValueText = Child(wrapper.transform, "Max", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            wrapper.SetActive(true);
        }

        static void Toggle(Transform panel, string name) => Child(panel, name, typeof(Toggle)).AddComponent<UIToggle>();

        /// <summary>Adds a tab to the settings menu prefab (as the prefab holds it); returns the tab of the menu once the settings tool opened it.</summary>
        static Transform OpenTab<T>(ToolRig rig, System.Action<Transform> controls) where T : SettingsPanel
        {
            var menuPrefab = Resources.Load<GameObject>("UISettingsMenu").GetComponentInChildren<SettingsToolMenu>(true);
            var tab = Child(menuPrefab.transform, typeof(T).Name).transform;
            controls(tab);
            var panel = tab.gameObject.AddComponent<T>();
            menuPrefab.settingsPanels.Add(panel);
            typeof(T).GetField("uiBoard").SetValue(panel, menuPrefab.GetComponent<UIBoard>());
            rig.Select<SettingsTool>();
            return Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(p => p != panel).transform;
        }

        [Fact]
        public void NavigationTabSetsSteeringSpeedNavigationGroupAndInviteAcceptance()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<NavigationSettingsPanel>(rig, tab =>
            {
                foreach (var n in new[] { "Slider_translationVelocity", "Slider_rotationVelocity", "Slider_GroundfollowingPickHeightOffset", "Slider_GroundfollowingPickDistance", "Text_inviteFrontalOffset" })
                    Slider(tab, n);
                foreach (var n in new[] { "Toggle_GroundfollowingSupport", "Toggle_SteeringSupport", "Toggle_TeleportSupport", "Toggle_WorldgrabSupport", "Toggle_continuousInvite",
                    "Toggle_continuousInviteVisualization", "Toggle_ContinuousInviteForcedAccept", "Toggle_ContinuousInviteConsentAccept", "Toggle_OnetimeInviteForcedAccept", "Toggle_OnetimeInviteConsentAccept" })
                    Toggle(tab, n);
                Field(tab, "Inputfield_NavigationGroup");
            });
            var platform = UserManager.instance.GetLocalUser().GetNavigationPlatform();

            open.Find("Slider_translationVelocity/Slider").GetComponent<Slider>().value = 6;
            rig.Step(2);
            Assert.Equal(6f, platform.GetComponentInChildren<IxsaRa.Navigation.Steering>().transVel);
            Assert.Equal(6f, PlayerPrefs.GetFloat("TranslationVelocity"));
            Assert.Equal("Translation Velocity [m/sec]: 6", open.Find("Slider_translationVelocity").GetComponent<UISlider>().GetText());
            open.Find("Toggle_TeleportSupport").GetComponent<Toggle>().isOn = false;
            Assert.False(platform.GetComponent<IxsaRa.Navigation.NavigationBaseClass>().teleportSupportFlag);
            open.Find("Inputfield_NavigationGroup").GetComponentInChildren<TMP_InputField>().text = "Team B";
            Assert.Equal("Team B", UserManager.instance.GetLocalUser().GetNavigationGroup());
            open.Find("Toggle_OnetimeInviteConsentAccept").GetComponent<Toggle>().isOn = true;
            Assert.Equal(NetworkNavigationInvitePose.AcceptanceType.CONSENT, NavigationInviteManager.instance.GetAcceptanceTypeForOnetimeInvite());
        }

        [Fact]
        public void GeneralTabSetsFieldOfViewClipPlanesVolumeAndLabelVisibility()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<GeneralSettingsPanel>(rig, tab =>
            {
                Text(tab, "Text_ModuleVersions");
                foreach (var n in new[] { "Button_OpenPerformanceTool", "Button_ResetObjects" })
                    Child(tab, n, typeof(Button));
                foreach (var n in new[] { "Toggle_GuiVisibility", "Toggle_FadeAvatars" })
                    Child(tab, n, typeof(Toggle));
                foreach (var n in new[] { "Toggle_LabelsOff", "Toggle_LabelsOn", "Toggle_LabelsSizeDependent", "Toggle_ContentFramesOff", "Toggle_ContentFramesOn", "Toggle_ContentFramesSizeDependent" })
                    Toggle(tab, n);
                foreach (var n in new[] { "Slider_FoV", "Slider_nearPlane", "Slider_farPlane", "Slider_SettingsMenuVolume", "Slider_SceneContentVolume" })
                    Slider(tab, n);
                tab.Find("Slider_FoV/Slider").GetComponent<Slider>().maxValue = 120;
            });
            var view = UserManager.instance.GetLocalUser().GetViewingSetup();

            open.Find("Slider_FoV/Slider").GetComponent<Slider>().value = 75;
            Assert.Equal(75f, view.GetFoV());
            Assert.Equal(75f, view.GetCameraGO(0).GetComponent<Camera>().fieldOfView);
            open.Find("Slider_farPlane/Slider").GetComponent<Slider>().value = 2000; // beyond the panel's range: 1000 m
            Assert.Equal(1000f, view.GetFarClip());
            open.Find("Slider_SceneContentVolume/Slider").GetComponent<Slider>().value = 0.4f;
            Assert.Equal(0.4f, AudioContent.AudioContentManager.instance.GetSceneContentVolume());
            open.Find("Toggle_LabelsOff").GetComponent<Toggle>().isOn = true;
            Assert.Equal(AnnotationsManager.VisibilityState.Off, LabelAnnotationsManager.instance.GetVisibilityState());
            Assert.StartsWith("IxsaRa: ", open.Find("Text_ModuleVersions").GetComponent<UIText>().GetText());
        }

        [Fact]
        public void QualityTabSetsShadowsAndAntiAliasingAndShowsThatCullingIsOff()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<QualitySettingsPanel>(rig, tab =>
            {
                Text(tab, "Text_statistics");
                foreach (var n in new[] { "Slider_triangleBudget", "Slider_shadowType", "Slider_shadowQuality", "Slider_antiAliasing" })
                    Slider(tab, n);
                foreach (var n in new[] { "Toggle_SingleColorMode", "Toggle_WireframeMode", "Toggle_PassthroughMode", "Toggle_GlobalPassthroughMode", "Toggle_Primitive", "Toggle_Node",
                    "Toggle_Object", "Toggle_InterleavedAsyncMode", "Toggle_DoubleSidedMode" })
                    Toggle(tab, n);
                Child(tab, "ToggleGroup_GLoDVisualizationModes", typeof(ToggleGroup));
                Child(tab, "Button_cacheNexus", typeof(Image), typeof(Button)).AddComponent<UIButton>();
            });
            rig.Step(2);

            open.Find("Slider_shadowType/Slider").GetComponent<Slider>().value = 2;
            Assert.Equal(LightingAndVisualizationManager.ShadowType.SOFT, LightingAndVisualizationManager.instance.GetShadowType());
            open.Find("Slider_antiAliasing/Slider").GetComponent<Slider>().value = 3;
            Assert.Equal(LightingAndVisualizationManager.AntiAliasing.MSAA8x, LightingAndVisualizationManager.instance.GetAntiAliasing());
            Assert.StartsWith("PVS not running!", open.Find("Text_statistics").GetComponent<UIText>().GetText());
        }

        [Fact]
        public void NetworkTabSetsVoiceOptionsAndShowsTheServerWithoutItsQuery()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<NetworkSettingsPanel>(rig, tab =>
            {
                Text(tab, "NetworkText_statistics");
                foreach (var n in new[] { "Toggle_networkEnable", "Toggle_voiceEnable", "Toggle_mute", "Toggle_optimizeForMusic", "Toggle_enableSpatialization", "Toggle_spatial", "Toggle_statusDetail" })
                    Toggle(tab, n);
                Child(tab, "Dropdown_micSelect", typeof(TMP_Dropdown)).AddComponent<UIDropDown>();
                Field(tab, "InputField_muteGroup");
                Field(tab, "InputField_speakGroup");
            });
            rig.Step(10);

            open.Find("Toggle_mute").GetComponent<Toggle>().isOn = true;
            Assert.True(global::TelneMex.VoiceManager.instance.mute);
            Assert.Equal(1, PlayerPrefs.GetInt("Voice.mute"));
            var muteGroup = open.Find("InputField_muteGroup").GetComponentInChildren<TMP_InputField>();
            muteGroup.onSelect.Invoke(""); // the user selects the field (it becomes theirs), then types
            Assert.True(rig.Host.Until(() => open.Find("InputField_muteGroup").GetComponent<UIInputField>().IsOwnedByMe(), 100));
            muteGroup.text = "Hall";
            Assert.Equal("Hall", global::TelneMex.VoiceManager.instance.muteGroup);
            string status = open.Find("NetworkText_statistics").GetComponent<UIText>().GetText();
            Assert.StartsWith("Network Connected: True\nServer Address: ws://127.0.0.1:", status);
            Assert.DoesNotContain("token", status); // the query with the access token is cut off
        }

        [Fact]
        public void UserTabOfTheSettingsMenuShowsAndChangesAliasColourAndRole()
        {
            using var rig = new ToolRig();
            Transform open = OpenTab<UserSettingsPanel>(rig, tab =>
            {
                Field(tab, "Inputfield_UserName");
                Field(tab, "Inputfield_UserAlias");
                Field(tab, "Inputfield_AvatarColor");
                Child(tab, "Button_AvatarColorPreview", typeof(Image), typeof(Button)).AddComponent<UIImageButton>();
                Text(tab, "Text_Role");
                Child(tab, "Button_NextRole", typeof(Button));
            });
            TMP_InputField Tmp(string name) => open.Find(name).GetComponentInChildren<TMP_InputField>();
            Assert.Equal("tester", open.Find("Inputfield_UserName").GetComponent<UIInputField>().GetText());

            Tmp("Inputfield_UserAlias").text = "Ada"; // typing
            Assert.Equal("Ada", UserManager.instance.GetLocalUser().GetUserAlias());
            Tmp("Inputfield_AvatarColor").text = "#00FF00";
            Assert.Equal(Color.green, UserManager.instance.GetLocalUser().GetUserColor());
            Tmp("Inputfield_AvatarColor").text = "#00FF0"; // half typed: kept
            Assert.Equal(Color.green, UserManager.instance.GetLocalUser().GetUserColor());
            open.Find("Button_NextRole").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("HMD", UserManager.instance.GetLocalUser().GetUserRole());
            Assert.Equal("HMD", open.Find("Text_Role").GetComponent<UIText>().GetText());
        }
    }
}
