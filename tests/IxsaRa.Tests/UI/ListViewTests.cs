/*
 * Checks list views that build one row per entry from a prefab under their slot, select a row on
 * click and activate it on a quick second click. StringList assembles the prefab and view, records
 * selections and activations in two lists, runs 20 frames and then sets the entries. Row reads the
 * slot's children by index. Clicks go straight to OnPointerClick, and Player_Step advances game
 * time to put a second click inside or outside the 0.3 s window.
 */
using System.Collections.Generic;
using System.Linq;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.UI
{
    /// <summary>Local list views (009): rows from a prefab, select on click, activate on a second click within 0.3 s.</summary>
    [Collection("Engine")]
    public class ListViewTests : UiScene
    {
        StringListView view;
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so these recordings start
        /// empty in every test.
        /// </summary>
        readonly List<string> selected = new List<string>(), activated = new List<string>();

        StringListView StringList(params string[] entries)
        {
            var entry = Prefab("Entry");
            entry.AddComponent<Image>();
            entry.AddComponent<StringListEntry>();
            Node("Text", entry.transform).AddComponent<TextMeshProUGUI>();
            var go = Node("List");
            view = go.AddComponent<StringListView>();
            view.slot = Node("Content", go.transform);
            view.entryPrefab = entry;
            view.OnEntrySelected.AddListener(selected.Add);
            view.OnEntryActivated.AddListener(activated.Add);
            Frames(20); // the app has been running for a while (0.4 s)
            view.SetEntries(entries.ToList());
            return view;
        }

        /// <summary>
        /// Slot children follow entry order, so Row(1) of Lobby, Lab, Hall shows Lab.
        /// </summary>
        StringListEntry Row(int i) => view.slot.transform.GetChild(i).GetComponent<StringListEntry>();

        [Fact]
        public void ClickSelectsARowAndASecondClickWithinTheWindowActivatesIt()
        {
            StringList("Lobby", "Lab", "Hall");
            Assert.Equal(3, view.slot.transform.childCount);
            Assert.Equal("Lab", Row(1).GetComponentInChildren<TMP_Text>().text);

            Row(1).OnPointerClick(Pointer);
            Assert.Equal(new[] { "Lab" }, selected);
            Assert.True(Row(1).selected);
            // 0.2 s is inside the 0.3 s window, so the second click activates the row.
            Player_Step(0.2f);
            Row(1).OnPointerClick(Pointer);
            Assert.Equal(new[] { "Lab" }, activated);

            // Selecting another row clears the previous row's selected flag.
            Row(2).OnPointerClick(Pointer);
            Assert.False(Row(1).selected);
            Assert.Equal("Hall", view.GetSelected());
        }

        [Fact]
        public void ClicksFurtherApartThanTheWindowDoNotActivate()
        {
            StringList("Lobby", "Lab");
            Row(0).OnPointerClick(Pointer);
            Player_Step(0.35f);
            Row(0).OnPointerClick(Pointer);
            Assert.Empty(activated);
            // The window counts from the latest click. Clicks at 0, 0.35 and 0.45 s activate only
            // on the third, which comes 0.1 s after the second.
            Player_Step(0.1f);
            Row(0).OnPointerClick(Pointer);
            Assert.Equal(new[] { "Lobby" }, activated);
        }

        [Fact]
        public void SameLengthListsRebindRowsInPlaceOtherwiseRowsAreRebuilt()
        {
            StringList("Lobby", "Lab");
            var first = Row(0);
            // When the length is the same, the existing row objects are kept and given the new
            // data.
            view.SetEntries(new List<string> { "Lobby", "Workshop" });
            Assert.Same(first, Row(0));
            Assert.Equal("Workshop", Row(1).GetData());
            // A different length rebuilds the rows, leaving one child.
            view.SetEntries(new List<string> { "Hall" });
            Assert.Equal(1, view.slot.transform.childCount);
            Assert.Equal("Hall", Row(0).GetData());
        }

        [Fact]
        public void DataTargetRowsHandTheirObjectToTheEnclosingTarget()
        {
            var a = Local<Lamp>(new GameObject("A"));
            var b = Local<Lamp>(new GameObject("B"));
            var panel = Node("Panel");
            var target = panel.AddComponent<ObjectDataTarget>();
            target.targetUpdated = new UnityEvent<PropertyObject>();
            var entry = Prefab("LampEntry");
            entry.AddComponent<Image>();
            entry.AddComponent<DataTargetListEntry<Lamp>>();
            var list = Node("Lamps", panel.transform).AddComponent<TypedListView<Lamp>>();
            list.slot = Node("Content", list.transform);
            list.entryPrefab = entry;
            var chosen = new List<Lamp>();
            list.OnEntrySelected.AddListener(chosen.Add);
            Frames(20);

            list.SetEntries(new List<Lamp> { a, b });
            // Binding the rows hands each Lamp to the ObjectDataTarget above the list; b, bound
            // last, is the one it holds.
            Assert.Same(b, target.GetTarget());
            // Clicking a row reports that row's own Lamp, a, as selected.
            list.slot.transform.GetChild(0).GetComponent<DataTargetListEntry<Lamp>>().OnPointerClick(Pointer);
            Assert.Equal(new[] { a }, chosen);
        }

        [Fact]
        public void FocusEntryScrollsTheRowIntoTheMiddleOfTheViewport()
        {
            StringList("Lobby", "Lab", "Hall", "Roof");
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = (RectTransform)view.transform;
            scroll.content = (RectTransform)view.slot.transform;
            scroll.content.sizeDelta = new Vector2(100, 400);
            for (int i = 0; i < 4; i++) // where a vertical layout group puts the 100-high rows
                ((RectTransform)Row(i).transform).anchoredPosition = new Vector2(0, 150 - 100 * i);

            view.FocusEntry(1);
            // The second row centres at 2/3, while the last row gives 0 and the first gives 1, the
            // two ends of the normalized range.
            Assert.Equal(2f / 3f, scroll.normalizedPosition.y, 4);
            view.FocusEntry(3);
            Assert.Equal(0f, scroll.normalizedPosition.y);
            view.FocusEntry(0);
            Assert.Equal(1f, scroll.normalizedPosition.y);
        }

        /// <summary>
        /// Advances game time by dt so the click window can be measured.
        /// </summary>
        static void Player_Step(float dt) => UnityEngine.StandIn.Player.Step(dt);
    }
}
