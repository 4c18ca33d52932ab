// Stand-in for UnityEngine.Rendering.GraphicsSettings (Unity engine): built-in render pipeline (no pipeline asset).
namespace UnityEngine.Rendering
{
    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;

        public static RenderPipelineAsset defaultRenderPipeline => null;
    }
}
