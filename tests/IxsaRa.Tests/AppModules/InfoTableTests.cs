using System.Collections.Generic;
using System.Linq;
using IxsaRa.Core;
using IxsaRa.GLoD;
using IxsaRa.Tests.Tools;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.App11
{
    /// <summary>The info tables in a tab of the settings menu the settings tool opens (room server on loopback).</summary>
    [Collection("Engine")]
    public class InfoTableTests
    {
        static GameObject Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        [Fact]
        public void SettingsMenuSubgroupTableListsTheSubgroupsForTheMenusHolder()
        {
            using var rig = new ToolRig(editHall: h => h["subgroupSettings"] = System.Text.Json.Nodes.JsonNode.Parse("{\"subgroups\":[{\"subgroupName\":\"Pipes\",\"prefixes\":[\"Pipe\"]}]}"));
            GLoDLoaderManager.instance.glodRuntime.onLoaded.Invoke(new List<GLoDObject> { new GameObject("Pipe_1").AddComponent<GLoDObject>() });

            var menuPrefab = Resources.Load<GameObject>("UISettingsMenu").GetComponentInChildren<SettingsToolMenu>(true);
            var assets = new GameObject("Prefabs");
            assets.SetActive(false); // a prefab asset never wakes
            GameObject row = Rect("SubgroupRow", assets.transform);
            Rect("Text_Subgroup", row.transform).AddComponent<TextMeshProUGUI>();
            foreach (var name in new[] { "Toggle_Default", "Toggle_ForceOn", "Toggle_ForceOff" }) Rect(name, row.transform).AddComponent<Toggle>();
            row.AddComponent<SubgroupsListEntry>();
            GameObject panel = Rect("SubgroupsTable", menuPrefab.transform);
            var scroll = panel.AddComponent<ScrollRect>();
            panel.AddComponent<ActiveSubgroupsInfoTable>();
            var list = panel.AddComponent<StringListUIListView>();
            list.networkName = "SubgroupsTable";
            list.registrationMode = NetworkRegistrationMode.LinkFromAncestor;
            scroll.viewport = Rect("Viewport", panel.transform).GetComponent<RectTransform>();
            list.slot = Rect("Content", scroll.viewport);
            scroll.content = list.slot.GetComponent<RectTransform>();
            list.entryPrefab = row;

            rig.Select<SettingsTool>();
            var open = Object.FindObjectsByType<StringListUIListView>(FindObjectsSortMode.None).Single(l => l != list);
            Assert.True(rig.Host.Until(() => open.GetEntries().Count == 1)); // filled when it registered, kept when the room server confirmed the link
            Assert.Equal(new List<string> { "Pipes", "true", "false", "false" }, open.GetEntries()[0]);
            Assert.True(open.IsLockedByMe());
            Assert.Equal("Pipes", open.slot.transform.GetChild(0).Find("Text_Subgroup").GetComponent<TMP_Text>().text);
        }
    }
}
