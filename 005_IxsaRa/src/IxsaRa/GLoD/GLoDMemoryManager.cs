using UnityEngine;

namespace IxsaRa.GLoD
{
    /// <summary>
    /// Keeps the GPU memory budget of the GLoD runtime and sums what the texture and mesh managers
    /// and the asynchronous texture loader hold. Lives on the runtime's GameObject.
    /// </summary>
    public class GLoDMemoryManager : MonoBehaviour
    {
        const ulong BytesPerMByte = 1024UL * 1024UL;

        public GLBTextureManager texMngr;
        public GLBMeshManager meshMngr;

        /// <summary>
        /// Budget the traverser evicts and collapses against.
        /// </summary>
        public ulong maxGPUMemoryBytes = 1024UL * BytesPerMByte;

        /// <summary>
        /// Staging memory the asynchronous texture loader reported last.
        /// </summary>
        public ulong asyncTextureLoaderMemoryBytes = 0;

        public ulong maxGPUMemoryMBytes => maxGPUMemoryBytes / BytesPerMByte;
        public ulong currentGPUMemoryMBytes => GetCurrentGPUMemoryBytes() / BytesPerMByte;

        /// <summary>
        /// Makes sure the texture manager has a free slot for the next GetSlot.
        /// </summary>
        public void AddTextureSlot(bool skipGammaCorrection)
        {
            if (!texMngr.HasSlot())
                texMngr.AddSlot(skipGammaCorrection);
        }

        /// <summary>
        /// Makes sure the mesh manager has a free slot for the next GetSlot.
        /// </summary>
        public void AddMeshSlot()
        {
            if (!meshMngr.HasSlot())
                meshMngr.AddSlot();
        }

        public ulong GetCurrentGPUMemoryBytes()
        {
            ulong bytes = asyncTextureLoaderMemoryBytes;
            if (texMngr != null)
                bytes += texMngr.gpuMemoryBytes;
            if (meshMngr != null)
                bytes += meshMngr.gpuMemoryBytes;
            return bytes;
        }

        /// <summary>
        /// Sets the budget as a share of the graphics memory the device reports.
        /// </summary>
        public void SetBudget(float fractionOfGraphicsMemory)
        {
            maxGPUMemoryBytes = (ulong)(Mathf.Clamp01(fractionOfGraphicsMemory) * SystemInfo.graphicsMemorySize * (double)BytesPerMByte);
        }
    }
}
