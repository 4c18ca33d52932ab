/*
 * Runs the app against its room server and builds two list views by hand. The scene menu test
 * expects one row per scene of the room, with the current hall selected. Two clicks on the yard
 * row 0.1 s apart must then destroy the menu and make the yard the active scene. The subgroup test
 * adds a subgroup for the prefix "Pipe" to the hall settings and feeds loaded objects to the
 * runtime. It checks that the row's three toggles follow a ForceOff set through the subgroup
 * manager.
 */
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.GLoD;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The scene list and subgroup list views in the running app (room server on loopback).</summary>
    [Collection("Engine")]
    public class ListViewAppTests
    {

        /// <summary>
        /// Every UI node gets a RectTransform at creation; with no parent it stays a root.
        /// </summary>
        static GameObject Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A list view with its scroll rect and slot; rows come from a prefab kept asleep.</summary>
        static T ListView<T>(Transform parent, string name, GameObject row) where T : UIScrollView
        {
            GameObject go = Rect(name, parent);
            var scroll = go.AddComponent<ScrollRect>();
            // The view is networked under the given name through the annotation board tests'
            // helper.
            var view = AnnotationEditBoardTests.Net(go.AddComponent<T>(), name);
            scroll.viewport = Rect("Viewport", go.transform).GetComponent<RectTransform>();
            view.slot = Rect("Content", scroll.viewport);
            scroll.content = view.slot.GetComponent<RectTransform>();
            // entryPrefab is found on T by reflection, so T or one of its bases must have a public
            // field of that name; otherwise GetField returns null and the call throws.
            typeof(T).GetField("entryPrefab").SetValue(view, row);
            return view;
        }

        /// <summary>
        /// Each call makes its own inactive root; the row under it is inactive in the hierarchy, so
        /// its components do not start until the list copies it.
        /// </summary>
        static GameObject Prefab(string name)
        {
            var assets = new GameObject("Prefabs");
            assets.SetActive(false);
            return Rect(name, assets.transform);
        }

        [Fact]
        public void SceneMenuListsTheRoomsScenesWithTheActiveOneSelectedAndOpensAnotherOnDoubleClick()
        {
            // The yard option gives the room the second scene the list is expected to show.
            using var host = new AppStartHost(yard: true);
            host.EnterHall();
            GameObject row = Prefab("SceneRow");
            row.AddComponent<Image>();
            Rect("Label", row.transform).AddComponent<TextMeshProUGUI>();
            row.AddComponent<SceneListEntry>(); // the row is its own button

            // the scene selection menu, as the tool opens it: a drag handle holding the menu
            GameObject handle = Rect("SceneSelectionMenu", null);
            // The handle stays inactive until the menu, the list and both buttons exist beneath
            // it.
            handle.SetActive(false);
            AnnotationEditBoardTests.Net(handle.AddComponent<DragHandle>(), "SceneSelectionMenu");
            GameObject menu = Rect("Menu", handle.transform);
            AnnotationEditBoardTests.Net(menu.AddComponent<NetworkObject>(), "SceneSelectionMenuContent");
            var list = ListView<SceneListView>(menu.transform, "SceneList", row);
            Rect("CloseButton", menu.transform).AddComponent<Button>();
            Rect("SwitchSceneButton", menu.transform).AddComponent<Button>();
            menu.AddComponent<SceneSelectionToolMenu>();
            handle.SetActive(true);

            // The count is part of the message, so a timed-out wait shows how many rows arrived.
            Assert.True(host.Until(() => list.GetEntries().Count == 2), "entries " + list.GetEntries().Count);
            Transform rows = list.slot.transform;
            Assert.Equal("Test Hall", rows.GetChild(0).GetComponentInChildren<TMP_Text>().text);
            Assert.Equal("Test Yard", rows.GetChild(1).GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(AppStartHost.HallId, list.GetSelected().id); // the scene we are in

            Button yard = rows.GetChild(1).GetComponent<Button>();
            yard.onClick.Invoke();
            Player.Step(0.1f);
            yard.onClick.Invoke(); // a double click opens the scene and closes the menu
            // Closing the menu destroys the handle; Unity's overloaded == makes a destroyed object
            // compare equal to null.
            Assert.True(host.Until(() => handle == null && host.Scene.SceneManager.GetActiveSceneID() == AppStartHost.YardId));
        }

        [Fact]
        public void SubgroupTableShowsEachSubgroupsVisibilityAsItsThreeToggles()
        {
            // The hall gains one subgroup "Pipes" with the prefix "Pipe", so of the two objects
            // loaded below only Pipe_1 belongs to it.
            using var host = new AppStartHost(editHall: h => h["subgroupSettings"] = System.Text.Json.Nodes.JsonNode.Parse("{\"subgroups\":[{\"subgroupName\":\"Pipes\",\"prefixes\":[\"Pipe\"]}]}"));
            host.EnterHall();
            var pipe = new GameObject("Pipe_1").AddComponent<GLoDObject>();
            // The runtime's loaded event is raised by hand with both objects.
            GLoDLoaderManager.instance.glodRuntime.onLoaded.Invoke(new List<GLoDObject> { pipe, new GameObject("Tank_1").AddComponent<GLoDObject>() });

            GameObject row = Prefab("SubgroupRow");
            Rect("Text_Subgroup", row.transform).AddComponent<TextMeshProUGUI>();
            foreach (var name in new[] { "Toggle_Default", "Toggle_ForceOn", "Toggle_ForceOff" }) Rect(name, row.transform).AddComponent<Toggle>();
            row.AddComponent<SubgroupsListEntry>();
            GameObject panel = Rect("SubgroupsPanel", null);
            panel.SetActive(false);
            var scroll = panel.AddComponent<ScrollRect>();
            panel.AddComponent<ActiveSubgroupsInfoTable>(); // listens before its list registers
            var list = AnnotationEditBoardTests.Net(panel.AddComponent<StringListUIListView>(), "SubgroupsList");
            scroll.viewport = Rect("Viewport", panel.transform).GetComponent<RectTransform>();
            list.slot = Rect("Content", scroll.viewport);
            scroll.content = list.slot.GetComponent<RectTransform>();
            list.entryPrefab = row;
            list.Lock(); // the panel's holder: only the lock holder fills the shared table
            panel.SetActive(true);
            // One row, because only one subgroup is defined.
            Assert.True(host.Until(() => list.GetEntries().Count == 1));
            Transform pipes = list.slot.transform.GetChild(0);
            Assert.Equal("Pipes", pipes.Find("Text_Subgroup").GetComponent<TMP_Text>().text);
            Assert.True(pipes.Find("Toggle_Default").GetComponent<Toggle>().isOn);

            SubgroupManager.instance.SetSubgroupVisibility("Pipes", IObjectVisualizationManager.Visibility.ForceOff);
            // Each entry is the name followed by the three toggle states as strings, in the order
            // Default, ForceOn, ForceOff; ForceOff gives false, false, true.
            Assert.Equal(new List<string> { "Pipes", "false", "false", "true" }, list.GetEntries()[0]);
            Assert.False(pipes.Find("Toggle_Default").GetComponent<Toggle>().isOn);
            Assert.True(pipes.Find("Toggle_ForceOff").GetComponent<Toggle>().isOn);
        }
    }
}
