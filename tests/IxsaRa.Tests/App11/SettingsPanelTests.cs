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

        [Fact]
        public void UserTabOfTheSettingsMenuShowsAndChangesAliasColourAndRole()
        {
            using var rig = new ToolRig();
            // the user tab as the settings menu prefab holds it
            var menuPrefab = Resources.Load<GameObject>("UISettingsMenu").GetComponentInChildren<SettingsToolMenu>(true);
            var tab = Child(menuPrefab.transform, "UserSettings").transform;
            Field(tab, "Inputfield_UserName");
            Field(tab, "Inputfield_UserAlias");
            Field(tab, "Inputfield_AvatarColor");
            var preview = Child(tab, "Button_AvatarColorPreview", typeof(Image), typeof(Button));
            preview.AddComponent<UIImageButton>();
            Text(tab, "Text_Role");
            Child(tab, "Button_NextRole", typeof(Button));
            var panel = tab.gameObject.AddComponent<UserSettingsPanel>();
            menuPrefab.settingsPanels.Add(panel);
            panel.uiBoard = menuPrefab.GetComponent<UIBoard>();

            rig.Select<SettingsTool>();
            rig.Step(2);
            var open = Object.FindObjectsByType<UserSettingsPanel>(FindObjectsSortMode.None).Single(p => p != panel).transform;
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
