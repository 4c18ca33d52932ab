using System;
using IxsaRa.Tests.Behavior;
using IxsaRa.UISlots;
using IxsaRa.ViewingSetupModule;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using Xunit;

namespace IxsaRa.Tests.UISlots
{
    /// <summary>UI slot host, view-following panels and the small UI helpers (008).</summary>
    [Collection("Engine")]
    public class UISlotsTests : IDisposable
    {
        public UISlotsTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        static IxsaRa.UISlots.UISlots Host(bool autoHide = false)
        {
            var go = SceneFields.InactiveRoot("[UISlots]");
            go.AddComponent<IxsaRa.UISlots.UISlots>()
                .With("desktopCanvasPrefab", Resources.Load<GameObject>("UISlots/DesktopCanvas"))
                .With("phoneCanvasPrefab", Resources.Load<GameObject>("UISlots/PhoneCanvas"))
                .With("autoHideWhenEmpty", autoHide);
            go.SetActive(true);
            return go.GetComponent<IxsaRa.UISlots.UISlots>();
        }

        static RectTransform Panel(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(300, 200);
            return rect;
        }

        [Fact]
        public void PanelsAttachToCentreAndStackAndEmptyContainersHide()
        {
            var host = Host();
            var early = Panel("Early");
            host.Attach(early);                                               // queued until a canvas exists
            var starter = new GameObject("Starter").AddComponent<InstantiateOnStart>();
            var stacked = Panel("Stacked");
            stacked.gameObject.AddComponent<AttachToUISlot>().attachSlot = UISlot.Stack;
            Player.Step(0.02f);

            Assert.True(host.IsInitialized);
            Transform canvas = host.RootCanvas.transform;
            Assert.Equal("DesktopCanvas", canvas.name);
            Assert.Same(canvas.Find("CenterContainer/AttachRoot_Center"), early.parent);
            Assert.Equal(Vector2.zero, early.sizeDelta);                      // stretched to fill the slot
            Assert.Equal(5, early.gameObject.layer);
            Player.Step(0.02f);
            Assert.Same(canvas.Find("StackContainer/AttachRoot_Stack"), stacked.parent);
            Assert.True(canvas.Find("StackContainer").gameObject.activeSelf);

            var replacement = Panel("Replacement");
            host.Attach(replacement);
            stacked.transform.SetParent(null);
            host.UpdateVisibility();
            Player.Step(0.02f);
            Assert.True(early == null);                                       // the centre holds one panel
            Assert.Same(canvas.Find("CenterContainer/AttachRoot_Center"), replacement.parent);
            Assert.False(canvas.Find("StackContainer").gameObject.activeSelf);
        }

        [Fact]
        public void ModeSelectsTheCanvasAndAutoHideHidesAnEmptyHost()
        {
            var host = Host(autoHide: true);
            var viewing = SceneFields.InactiveRoot("Viewing").AddComponent<ViewingSetup>();
            viewing.deviceType = ViewingSetup.DeviceType.MOBILE;
            SystemInfo.deviceType = DeviceType.Handheld;
            Screen.dpi = 480; Screen.width = 1080; Screen.height = 2400;      // 360 dp: a phone
            typeof(DeviceFormFactor).GetField("_cached", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            try
            {
                new GameObject("Bridge").AddComponent<InstantiateUISlotsFromViewing>().OnViewingSetupInitialized(viewing);
                Assert.Equal(UICanvasMode.Phone, host.CurrentMode);
                Assert.Equal("PhoneCanvas", host.RootCanvas.name);
                Assert.False(host.RootCanvas.gameObject.activeSelf);          // nothing attached: hidden
                host.Attach(Panel("Menu"), slot: UISlot.Stack);               // no stack root: falls back to the centre
                Assert.Same(host.RootCanvas.transform.Find("CenterContainer/AttachRoot_Center"), GameObject.Find("Menu").transform.parent);
                Assert.True(host.RootCanvas.gameObject.activeSelf);
            }
            finally
            {
                SystemInfo.deviceType = DeviceType.Desktop;
                typeof(DeviceFormFactor).GetField("_cached", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            }
        }

        static (Camera camera, FollowView panel) Follow(FollowView.FollowPolicy policy)
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            var root = SceneFields.InactiveRoot("Panel");
            var panel = root.AddComponent<FollowView>().With("targetCamera", camera).With("followPolicy", policy);
            root.SetActive(true);
            return (camera, panel);
        }

        [Fact]
        public void RapidPanelSmoothlyFollowsTheCameraYaw()
        {
            var (camera, panel) = Follow(FollowView.FollowPolicy.RAPID);
            Assert.Equal(new Vector3(0, 0, 2), panel.transform.position);    // placed 2 m ahead on enable
            camera.transform.rotation = Quaternion.Euler(30, 90, 0);          // pitch is ignored

            Player.Step(0.1f);
            float alpha = 1f - Mathf.Exp(-3f * 0.1f);
            Vector3 expected = Vector3.Lerp(new Vector3(0, 0, 2), new Vector3(2, 0, 0), alpha);
            Assert.True(Vector3.Distance(expected, panel.transform.position) < 1e-4f);
        }

        [Fact]
        public void TolerantPanelStaysInsideTheBoxAndEasesInWhenLeftBehind()
        {
            var (camera, panel) = Follow(FollowView.FollowPolicy.TOLERANT);
            for (int i = 0; i < 10; i++) Player.Step(0.1f);                   // past the start-up ease-out
            camera.transform.position = new Vector3(0.3f, 0, 0);             // inside the 0.5 m tolerance
            Player.Step(0.1f);
            Assert.Equal(new Vector3(0, 0, 2), panel.transform.position);

            camera.transform.position = new Vector3(2, 0, 0);                 // out of the box: slow-in starts at zero speed
            Player.Step(0.1f);
            Assert.Equal(new Vector3(0, 0, 2), panel.transform.position);
            Player.Step(0.1f);
            Vector3 moved = panel.transform.position;
            Assert.True(moved.x > 0 && moved.x < 0.1f);
            for (int i = 0; i < 100; i++) Player.Step(0.1f);
            Assert.True(Vector3.Distance(new Vector3(2, 0, 2), panel.transform.position) < 0.6f);
        }

        [Fact]
        public void ClickDestroysHoverDecoratesAndKeyboardShrinksTheCanvas()
        {
            var popup = new GameObject("Popup");
            var button = popup.AddComponent<Button>();
            popup.AddComponent<DestroyOnClick>();
            button.onClick.Invoke();
            Player.Step(0.02f);
            Assert.True(popup == null);

            var root = SceneFields.InactiveRoot("Entry");
            var interactable = root.AddComponent<IxsaRa.Interactables.BaseInteractable>();
            var image = root.AddComponent<Image>();
            image.color = Color.white;
            var layout = root.AddComponent<LayoutElement>();
            layout.preferredWidth = 80;
            root.AddComponent<HoverUIFeedback>().With("interactable", interactable).With("targetImage", image).With("targetLayout", layout);
            root.SetActive(true);
            var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
            interactable.interactionManager.HoverEnter(hand, interactable);
            Assert.Equal((Color.yellow, 100f), (image.color, layout.preferredWidth));
            Assert.Equal(1.1f, image.transform.localScale.x, 4);
            interactable.interactionManager.HoverExit(hand, interactable);
            Assert.Equal((Color.white, 80f, 1f), (image.color, layout.preferredWidth, image.transform.localScale.x));

            var canvas = new GameObject("Canvas", typeof(RectTransform));
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(800, 1000);
            canvas.AddComponent<CanvasKeyboardResizer>();
            var form = SceneFields.InactiveRoot("Form");
            var field = form.Child("Name").AddComponent<TMP_InputField>();
            form.AddComponent<IxsaRa.UI.InputFieldActivityHandler>().With("inputFields", new System.Collections.Generic.List<TMP_InputField> { field });
            form.SetActive(true);
            field.OnSelect(null);
            Assert.Equal(new Vector2(800, 650), ((RectTransform)canvas.transform).sizeDelta);
            field.OnDeselect(null);
            Assert.Equal(new Vector2(800, 1000), ((RectTransform)canvas.transform).sizeDelta);
        }
    }
}
