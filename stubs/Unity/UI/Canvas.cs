// Stand-in for UnityEngine.Canvas and UnityEngine.UI.CanvasScaler (Unity UI): hold their settings; no layout or drawing.
// Canvas.willRenderCanvases is raised once per stepped frame, after LateUpdate, where Unity raises it before drawing.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;

        static event WillRenderCanvases willRender;

        static Canvas()
        {
            StandIn.Player.AfterLateUpdate += () => willRender?.Invoke();
            StandIn.Player.ResetHooks += () => willRender = null;
        }

        public static event WillRenderCanvases willRenderCanvases { add => willRender += value; remove => willRender -= value; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
    }
}
