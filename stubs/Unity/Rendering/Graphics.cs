// Stand-in for UnityEngine.Graphics (Unity engine): procedural draws are recorded in StandIn.RenderLog, nothing is drawn.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void RenderPrimitives(in RenderParams rparams, MeshTopology topology, int vertexCount, int instanceCount = 1)
        {
            RenderLog.draws.Add(new RenderLog.Draw { renderParams = rparams, topology = topology, count = vertexCount, instanceCount = instanceCount });
        }

        public static void RenderPrimitivesIndexed(in RenderParams rparams, MeshTopology topology, GraphicsBuffer indexBuffer, int indexCount, int startIndex = 0, int instanceCount = 1)
        {
            RenderLog.draws.Add(new RenderLog.Draw { renderParams = rparams, topology = topology, count = indexCount, instanceCount = instanceCount, indexBuffer = indexBuffer });
        }
    }
}
