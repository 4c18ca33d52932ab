using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.GLoD
{
    /// <summary>
    /// Pool of Texture2D slots for GLB images uploaded on the main thread, and the GPU memory count of
    /// those and of the textures made by the asynchronous loader. Works like GLBMeshManager.
    /// </summary>
    public class GLBTextureManager : MonoBehaviour
    {
        private Stack<Texture> freeTextures = new Stack<Texture>();
        private HashSet<Texture> usedTextures = new HashSet<Texture>();
        private Dictionary<Texture, ulong> gpuBytesUsed = new Dictionary<Texture, ulong>();
        private Dictionary<Texture, ulong> asyncBytesUsed = new Dictionary<Texture, ulong>();

        public int freeSlots = 0;
        public ulong gpuMemoryBytes = 0;

        public bool HasSlot()
        {
            return freeTextures.Count > 0;
        }

        /// <summary>
        /// A new slot is an empty 1x1 texture; linear tells whether it skips sRGB conversion.
        /// </summary>
        public void AddSlot(bool linear)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, true, linear);
            freeTextures.Push(texture);
            gpuBytesUsed.Add(texture, 0);
            freeSlots += 1;
        }

        /// <summary>
        /// Returns null when no free slot is left.
        /// </summary>
        public Texture GetSlot()
        {
            if (freeTextures.Count == 0)
                return null;
            Texture texture = freeTextures.Pop();
            usedTextures.Add(texture);
            freeSlots -= 1;
            return texture;
        }

        /// <summary>
        /// Counts the texture's current size, replacing what the slot counted before.
        /// </summary>
        public void Register(Texture texture)
        {
            if (texture == null || !gpuBytesUsed.ContainsKey(texture))
                return;
            ulong previous = gpuBytesUsed[texture];
            ulong bytes = Footprint(texture);
            gpuBytesUsed[texture] = bytes;
            gpuMemoryBytes += bytes;
            gpuMemoryBytes -= previous;
        }

        /// <summary>
        /// Empties the texture and returns its slot to the pool.
        /// </summary>
        public void Free(Texture texture)
        {
            if (texture == null || !usedTextures.Remove(texture))
                return;
            (texture as Texture2D)?.Reinitialize(1, 1);
            gpuMemoryBytes -= gpuBytesUsed[texture];
            gpuBytesUsed[texture] = 0;
            freeTextures.Push(texture);
            freeSlots += 1;
        }

        /// <summary>
        /// Textures made by the asynchronous loader are not pooled; they are only counted.
        /// </summary>
        public void RegisterAsync(Texture texture)
        {
            if (texture == null || asyncBytesUsed.ContainsKey(texture))
                return;
            ulong bytes = Footprint(texture);
            asyncBytesUsed.Add(texture, bytes);
            gpuMemoryBytes += bytes;
        }

        public void DeregisterAsync(Texture texture)
        {
            if (texture == null || !asyncBytesUsed.TryGetValue(texture, out ulong bytes))
                return;
            asyncBytesUsed.Remove(texture);
            gpuMemoryBytes -= bytes;
        }

        public void Cleanup()
        {
            foreach (Texture texture in freeTextures)
            {
                Destroy(texture);
            }
            freeTextures.Clear();
            usedTextures.Clear();
            gpuBytesUsed.Clear();
            freeSlots = 0;

            // Only the asynchronously loaded textures that are still registered stay counted.
            gpuMemoryBytes = 0;
            foreach (ulong bytes in asyncBytesUsed.Values)
            {
                gpuMemoryBytes += bytes;
            }
        }

        /// <summary>
        /// RGBA32 size of the base level, plus a third for the mip chain when it has one.
        /// </summary>
        public static ulong Footprint(Texture texture)
        {
            ulong bytes = (ulong)texture.width * (ulong)texture.height * 4;
            if (texture.mipmapCount > 1)
                bytes += bytes / 3;
            return bytes;
        }
    }
}
