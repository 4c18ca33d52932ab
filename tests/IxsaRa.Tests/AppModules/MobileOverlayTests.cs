/*
 * Drives the mobile tools overlay end to end through a ToolRig. The overlay prefab is loaded under
 * the menu manager and slid in. The test then switches between the navigation and tools groups and
 * clicks their buttons as a user would. Tool buttons must leave at most one drawing tool on and
 * report each on/off change through the navigation-blocking event. The scale label is read after
 * the platform's scale changes, and the reset button is polled until the platform reaches the
 * scene centre. Sliding the overlay out must switch the still-active tool off.
 */
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.OldUI;
using IxsaRa.Tests.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class MobileOverlayTests
    {
        [Fact]
        public void OverlayKeepsOneToolOnShowsTheScaleAndSnapsToTheSceneCentre()
        {
            using var rig = new ToolRig();
            // as the mobile tools menu opens it in a scene
            var overlayGO = Object.Instantiate(Resources.Load("MobilesMenuOverlay", typeof(GameObject))) as GameObject;
            // Passing false keeps the prefab's local position and scale relative to the menu
            // manager.
            overlayGO.transform.SetParent(MenuManager.instance.transform, false);
            var overlay = overlayGO.GetComponent<MobilesMenuOverlay>();
            var blocked = new List<bool>();
            // Every value the overlay raises is appended, so the later assertion checks the whole
            // order of block and unblock calls.
            overlay.blockNavigationEvent.AddListener(blocked.Add);
            rig.Step();
            Button B(string name) => overlayGO.transform.Find(name).GetComponent<Button>();

            overlay.StartMenuOverlayAnimation(-1, 0.1f); // slides in
            // Ten steps give the slide-in time to finish before IsActive is checked.
            rig.Step(10);
            Assert.True(overlay.IsActive());
            Assert.True(overlayGO.transform.Find("Panel/Group_Navigation").gameObject.activeSelf);
            // The next-group button swaps the visible group: tools are shown and navigation is
            // hidden.
            B("Panel/Button_NextGroup").onClick.Invoke();
            Assert.True(overlayGO.transform.Find("Panel/Group_Tools").gameObject.activeSelf);
            Assert.False(overlayGO.transform.Find("Panel/Group_Navigation").gameObject.activeSelf);

            B("Panel/Group_Tools/Button_MeasurementTool").onClick.Invoke();
            // Clicking scribble while measurement is on must turn measurement off, leaving one
            // tool enabled.
            B("Panel/Group_Tools/Button_ScribbleTool").onClick.Invoke();
            Assert.True(rig.Tool<ScribbleTool>().enabled);
            Assert.False(rig.Tool<MeasurementTool>().enabled);
            // The enabled tool's button takes the active menu style's selected colour.
            Assert.Equal(MenuManager.instance.GetActiveMenuStyle().itemSelectedColor, B("Panel/Group_Tools/Button_ScribbleTool").image.color);
            B("Panel/Group_Tools/Button_ScribbleTool").onClick.Invoke(); // again: off
            Assert.False(rig.Tool<ScribbleTool>().enabled);
            // The four entries trace measurement on, measurement off as scribble replaces it,
            // scribble on, then scribble off.
            Assert.Equal(new[] { true, false, true, false }, blocked); // drawing tools block touch navigation while on

            Transform platform = UserManager.instance.GetLocalUser().GetNavigationPlatform().transform;
            TMP_Text scale = overlayGO.transform.Find("Panel/Text_ScaleLevel").GetComponent<TMP_Text>();
            platform.localScale = Vector3.one * 2.5f;
            rig.Step();
            // The label shows the platform scale as a ratio: 2.5 gives 1:2.5, while 0.25 gives 1 /
            // 0.25 = 4, shown as 4:1.
            Assert.Equal("1:2.5", scale.text);
            platform.localScale = Vector3.one * 0.25f;
            rig.Step();
            Assert.Equal("4:1", scale.text);
            // Going back to the navigation group makes its reset button reachable.
            B("Panel/Button_PriorGroup").onClick.Invoke();
            B("Panel/Group_Navigation/Button_ResetToSceneCenter").onClick.Invoke(); // on a desktop: the hall's centre at 1:1
            // The reset is animated, so the label and the position are polled for up to 300 host
            // steps instead of being read once.
            Assert.True(rig.Host.Until(() => scale.text == "1:1" && Vector3.Distance(platform.position, new Vector3(1, 2, 3)) < 1e-3f, 300));

            float scaled = 0;
            overlay.scaleInputEvent.AddListener(v => scaled = v);
            var scaleInput = overlayGO.transform.Find("Panel/Group_Navigation/Button_ScaleInput").GetComponent<UIElementActivityHandler>();
            scaleInput.OnPointerEnter(new PointerEventData(EventSystem.current));
            scaleInput.OnPointerMove(new PointerEventData(EventSystem.current) { delta = new Vector2(3, 0) }); // the first move after entering is skipped
            scaleInput.OnPointerMove(new PointerEventData(EventSystem.current) { delta = new Vector2(4, 0) });
            // The result is 4, the x delta of the second move; the 3 of the first move never
            // reaches the event.
            Assert.Equal(4f, scaled);

            // Returns to the tools group so the measurement tool can be left on before the overlay
            // closes.
            B("Panel/Button_NextGroup").onClick.Invoke();
            B("Panel/Group_Tools/Button_MeasurementTool").onClick.Invoke();
            overlay.StartMenuOverlayAnimation(1, 0.1f); // slides out and puts the tool away
            rig.Step(10);
            Assert.True(overlay.IsInactive());
            Assert.False(rig.Tool<MeasurementTool>().enabled);
        }
    }
}
