// Stand-in for UnityEngine.Graphics (Unity engine): procedural draws are recorded in StandIn.RenderLog, nothing is drawn;
// CopyTexture copies RGBA pixels between textures in memory.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void RenderPrimitives(in RenderParams rparams, MeshTopology topology, int vertexCount, int instanceCount = 1)
        {
            RenderLog.draws.Add(new RenderLog.Draw { renderParams = rparams, topology = topology, count = vertexCount, instanceCount = instanceCount });
        }

        /// <summary>
        /// startIndex is not recorded, whereas Unity draws from that index.
        /// </summary>
        public static void RenderPrimitivesIndexed(in RenderParams rparams, MeshTopology topology, GraphicsBuffer indexBuffer, int indexCount, int startIndex = 0, int instanceCount = 1)
        {
            RenderLog.draws.Add(new RenderLog.Draw { renderParams = rparams, topology = topology, count = indexCount, instanceCount = instanceCount, indexBuffer = indexBuffer });
        }

        /// <summary>Copies a region of the base level between textures; other mip levels are not kept.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
                                       Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (srcX < 0 || srcY < 0 || srcX + srcWidth > src.width || srcY + srcHeight > src.height
                || dstX < 0 || dstY < 0 || dstX + srcWidth > dst.width || dstY + srcHeight > dst.height)
                throw new ArgumentException("Graphics.CopyTexture: region is outside the texture.");
            if (srcMip != 0 || dstMip != 0) return;
            // srcElement and dstElement are ignored, while Unity uses them to pick an array slice
            // or cube face.
            byte[] from = PixelsOf(src), to = PixelsOf(dst);
            for (int row = 0; row < srcHeight; row++)
                Buffer.BlockCopy(from, ((srcY + row) * src.width + srcX) * 4, to, ((dstY + row) * dst.width + dstX) * 4, srcWidth * 4);
        }

        static byte[] PixelsOf(Texture texture) => texture switch
        {
            Texture2D t => t.Pixels,
            RenderTexture r => r.Pixels,
            _ => throw new ArgumentException("Graphics.CopyTexture: texture holds no pixels.")
        };
    }
}
