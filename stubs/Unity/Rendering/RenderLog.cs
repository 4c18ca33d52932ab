// Stand-in host view of the GPU (Unity engine has none): the draws and compute dispatches issued in the current frame.
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class RenderLog
    {
        public struct Draw
        {
            public RenderParams renderParams;
            public MeshTopology topology;
            public int count;
            public int instanceCount;
            public GraphicsBuffer indexBuffer;
        }

        public struct Dispatch
        {
            public ComputeShader shader;
            public int kernel;
            public int x, y, z;
            // the values bound to the shader when it was dispatched
            public Dictionary<string, object> bindings;
        }

        public static readonly List<Draw> draws = new List<Draw>();
        public static readonly List<Dispatch> dispatches = new List<Dispatch>();

        static RenderLog()
        {
            Player.BeforeUpdate += Clear;
            Player.ResetHooks += Clear;
        }

        public static void Clear()
        {
            draws.Clear();
            dispatches.Clear();
        }
    }
}
