/*
 * Builds the lobby's scene tile browser from scratch: a tile, a section grid and a spacer are kept
 * as inactive prefabs, and a scroll view under the lobby menu gets a scrollbar, a content object
 * and the scaler, manager and scene selection components. Activating the view fills the content
 * with a spacer heading followed by a section holding the hall's tile. The grid's column count and
 * cell size come from the view width minus the scrollbar, the minimum panel width and the aspect
 * ratio. A first click on the tile selects the hall and highlights it, and a second click loads
 * it.
 */
using System.Linq;
using IxsaRa.OldUI;
using IxsaRa.Tests.AppStart;
using IxsaRa.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    /// <summary>The lobby's scene tile browser, placed in the lobby menu as its scene would hold it.</summary>
    [Collection("Engine")]
    public class LobbyTileBrowserTests
    {
        /// <summary>
        /// Creates a UI object with a RectTransform and parents it without keeping its world
        /// position, so it takes on the parent's layout space.
        /// </summary>
        static GameObject Ui(string name, Transform parent) { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false); return go; }

        [Fact]
        public void SceneTilesAreSortedIntoSectionsAndADoubleClickStartsTheSession()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));

            // An inactive parent keeps the prefab components from running until the browser clones
            // them.
            var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
            var tile = Ui("ScenePanel", prefabs.transform);
            tile.AddComponent<Image>(); tile.AddComponent<Button>();
            var panel = tile.AddComponent<ScenePanel>();
            panel.highlightColor = Color.red; panel.normalColor = Color.white;
            Ui("Preview", tile.transform).AddComponent<RawImage>();
            Ui("Name", tile.transform).AddComponent<TextMeshProUGUI>();
            Ui("Users", tile.transform).AddComponent<TextMeshProUGUI>();
            var section = Ui("Section", prefabs.transform); section.AddComponent<GridLayoutGroup>();
            var spacer = Ui("Spacer", prefabs.transform);
            spacer.AddComponent<LayoutElement>().minHeight = 40;
            var sp = spacer.AddComponent<ScrollViewSpacer>();
            sp.lineHeight = 4; sp.leftLine = Ui("L", spacer.transform); sp.rightLine = Ui("R", spacer.transform);
            var label = Ui("Label", spacer.transform); label.AddComponent<ContentSizeFitter>(); sp.text = label.AddComponent<TextMeshProUGUI>();

            // The view stays inactive until every component and prefab is set, since activation
            // builds the content.
            var view = Ui("SceneScrollView", s.LobbyMenu.transform); view.SetActive(false);
            ((RectTransform)view.transform).sizeDelta = new Vector2(1000, 600);
            var bar = Ui("Scrollbar", view.transform); bar.AddComponent<Scrollbar>(); bar.AddComponent<ActiveEvent>();
            ((RectTransform)bar.transform).sizeDelta = new Vector2(20, 600);
            Ui("Content", view.transform);
            var scaler = view.AddComponent<ScrollViewScaler>(); scaler.panelAspectRatio = 1.5f; scaler.minPanelWidth = 300;
            var manager = view.AddComponent<ScrollViewManager>(); manager.sectionPrefab = section; manager.spacerPrefab = spacer;
            view.AddComponent<SceneSelectionScrollView>().scenePanelPrefab = tile;
            view.SetActive(true);

            var content = view.FindRecursive("Content");
            Assert.Equal(new[] { "Spacer(Clone)", "Section(Clone)" }, content.GetChildrenAsList().Select(c => c.name));
            // The spacer's label is set from the scene list, which is why it is checked here.
            Assert.Equal("T", content.GetChildrenAsList()[0].GetComponent<ScrollViewSpacer>().text.text);
            var grid = content.GetChildrenAsList()[1];
            var hall = grid.GetComponentInChildren<ScenePanel>();
            Assert.Equal("Test Hall", hall.GetName());
            // (1000 - 1 * 0 spacing - 20 scrollbar) / 3 columns of at least 300, 1.5 wide per high
            Assert.Equal(3, grid.GetComponent<GridLayoutGroup>().constraintCount);
            // 980 / 3 is about 326.7 wide and 326.7 / 1.5 about 217.8 high.
            Assert.Equal(new Vector2(980f / 3, 980f / 3 / 1.5f), grid.GetComponent<GridLayoutGroup>().cellSize);

            var button = hall.GetComponent<Button>();
            UnityEngine.StandIn.Player.Step(0.5f); // the tile's click timer starts at time 0
            // The first click makes the hall the active room's scene.
            button.onClick.Invoke();
            Assert.Equal(AppStartHost.HallId, s.RoomManager.GetActiveRoomDescription().sceneId);
            Assert.Equal(Color.red, hall.GetComponent<Image>().color); // the selected scene's tile is highlighted
            // A second click on the selected tile loads the scene.
            button.onClick.Invoke();
            Assert.True(host.Until(host.SceneLoaded));
        }
    }
}
