/*
 * Checks the info tables in the settings menu that selecting the SettingsTool opens in a ToolRig.
 * The subgroup table lists the Pipes subgroup, which matches a loaded Pipe_1 through its prefix,
 * and holds the table's lock. The invite table lists a one-time navigation invite made by the
 * local user.
 */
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

namespace IxsaRa.Tests.AppModules
{
    /// <summary>The info tables in a tab of the settings menu the settings tool opens (room server on loopback).</summary>
    [Collection("Engine")]
    public class InfoTableTests
    {
        [Fact]
        public void SettingsMenuSubgroupTableListsTheSubgroupsForTheMenusHolder()
        {
            // The subgroup Pipes matches objects by the prefix Pipe, so the Pipe_1 loaded next
            // belongs to it.
            using var rig = new ToolRig(editHall: h => h["subgroupSettings"] = System.Text.Json.Nodes.JsonNode.Parse("{\"subgroups\":[{\"subgroupName\":\"Pipes\",\"prefixes\":[\"Pipe\"]}]}"));
            GLoDLoaderManager.instance.glodRuntime.onLoaded.Invoke(new List<GLoDObject> { new GameObject("Pipe_1").AddComponent<GLoDObject>() });

            rig.Select<SettingsTool>();
            // Single makes sure the menu holds exactly one table of this kind.
            var open = Object.FindObjectsByType<ActiveSubgroupsInfoTable>(FindObjectsSortMode.None).Single().GetComponent<StringListUIListView>();
            Assert.True(rig.Host.Until(() => open.GetEntries().Count == 1)); // filled when it registered, kept when the room server confirmed the link
            // A row holds the subgroup name followed by three flags as text.
            Assert.Equal(new List<string> { "Pipes", "true", "false", "false" }, open.GetEntries()[0]);
            Assert.True(open.IsLockedByMe());
            // The first slot's text child shows the name, so the row was rendered as well as
            // stored.
            Assert.Equal("Pipes", open.slot.transform.GetChild(0).Find("Text_Subgroup").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void SettingsMenuInviteTableListsTheNavigationInvitesOfTheRoom()
        {
            using var rig = new ToolRig();
            rig.Select<SettingsTool>();
            var open = Object.FindObjectsByType<ActiveNavigationInviteInfoTable>(FindObjectsSortMode.None).Single().GetComponent<StringListUIListView>();
            // One invite with the identity pose; its first two columns are the inviter and the
            // invite kind.
            NavigationInviteManager.instance.OnetimeNavigationInvite(Matrix4x4.identity);
            Assert.True(rig.Host.Until(() => open.GetEntries().Count == 1));
            Assert.Equal(new[] { "tester", "onetime" }, open.GetEntries()[0].Take(2));
            Assert.Equal("tester", open.slot.transform.GetChild(0).Find("Text_Invitor").GetComponent<TMP_Text>().text);
        }
    }
}
