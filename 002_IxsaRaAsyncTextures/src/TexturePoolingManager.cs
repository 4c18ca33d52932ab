using System;
using System.Threading.Tasks;
using UnityEngine.Experimental.Rendering;

namespace IxsaRa.AsyncTextures
{
    /// <summary>
    /// Process-wide singleton that pairs each page's tile tree with one render texture of the same
    /// index.
    /// </summary>
    public class TexturePoolingManager
    {
        private static readonly Lazy<TexturePoolingManager> instance_ = new Lazy<TexturePoolingManager>(() => new TexturePoolingManager());

        public static TexturePoolingManager instance
        {
            get
            {
                return instance_.Value;
            }
        }

        TexturePage[] currentTexturePages;
        TexturePage[] previousTexturePages;
        UnityEngine.RenderTexture[] renderTextures;
        int resolution;
        int pageCount;

        public void Initialize(int resolution, int pageCount)
        {
            this.resolution = resolution;
            this.pageCount = pageCount;
            currentTexturePages = new TexturePage[pageCount];
            previousTexturePages = new TexturePage[pageCount];
            renderTextures = new UnityEngine.RenderTexture[pageCount];

            // Each page is a square RGBA render texture with mipmaps the caller must generate, and
            // random write enabled for compute access.
            UnityEngine.RenderTextureDescriptor rtDesc = new UnityEngine.RenderTextureDescriptor(resolution, resolution, UnityEngine.SystemInfo.GetCompatibleFormat(UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, FormatUsage.SetPixels32), 0);
            rtDesc.enableRandomWrite = true;
            rtDesc.autoGenerateMips = false;
            rtDesc.useMipMap = true;

            for (int i = 0; i < pageCount; i++) {
                currentTexturePages[i] = new TexturePage(resolution, i);
                renderTextures[i] = new UnityEngine.RenderTexture(rtDesc);
            }
        }

        /// <summary>
        /// Clears all resources, allowing a new initialization. This will also clear all memory allocated by Unity.
        /// </summary>
        public async Task Cleanup()
        {
            // Cleanup assumes Initialize ran; previous page snapshots are not cleared.
            for (int i = 0; i < pageCount; i++) {
                renderTextures[i]?.Release();
                currentTexturePages[i].Cleanup();
            }
            currentTexturePages = null;
            renderTextures = null;
            pageCount = 0;
            resolution = 0;

            // Polls Unity's unload until it finishes so the caller can await that GPU and asset
            // memory is actually released.
            var asyncOp = UnityEngine.Resources.UnloadUnusedAssets();
            while (!asyncOp.isDone) {
                await Task.Yield();
            }
        }

        /// <summary>
        /// Given a memory footprint, allocates a texture with the appropriate dimensions.
        /// If no texture is available returns null.
        /// </summary>
        /// <param name="memoryFootprintInBytes">Memory footprint in bytes</param>
        /// <returns></returns>
        public TextureAllocationResult Allocate(long memoryFootprintInBytes)
        {
            // The footprint becomes power-of-two dimensions.
            var resolution = TexturePoolingHelper.ComputeResolutionFromMemoryFootprint(memoryFootprintInBytes);
            int reqW = resolution.width;
            int reqH = resolution.height;
            return Allocate(reqW, reqH);
        }

        /// <summary>
        /// Given a desired texture with and height, allocates a texture with that dimension.
        /// If no texture is available returns null.
        /// </summary>
        /// <param name="reqW">Texture width</param>
        /// <param name="reqH">Texture height</param>
        /// <returns></returns>
        public TextureAllocationResult Allocate(int reqW, int reqH)
        {
            // First fit across pages in index order; the first page with room wins.
            for (int i = 0; i < pageCount; i++) {
                var tile = currentTexturePages[i].Allocate(reqW, reqH, true);
                if (tile != null) {
                    return new TextureAllocationResult()
                    {
                        tile = tile,
                        handle = renderTextures[i],
                        page = i,
                        offsetScale = new UnityEngine.Vector4((float)tile.x / (float)resolution, (float)tile.y / (float)resolution, (float)reqW / (float)resolution, (float)reqH / (float)resolution)
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Say if we can actually allocate the given memory footprint atlas in leftover memory.
        /// We don't actually allocate anything.
        /// </summary>
        public bool CanAllocate(long memoryFootprintInBytes)
        {
            var resolution = TexturePoolingHelper.ComputeResolutionFromMemoryFootprint(memoryFootprintInBytes);
            int reqW = resolution.width;
            int reqH = resolution.height;
            for (int i = 0; i < pageCount; i++) {
                // Preview only, so the trees are unchanged.
                var tile = currentTexturePages[i].Allocate(reqW, reqH, false);
                if (tile != null) return true;
            }

            return false;
        }

        public bool CanAllocate(long leftMemoryFootprintInBytes, long rightMemoryFootprintInBytes)
        {
            var resolutionLeft = TexturePoolingHelper.ComputeResolutionFromMemoryFootprint(leftMemoryFootprintInBytes);
            var resolutionRight = TexturePoolingHelper.ComputeResolutionFromMemoryFootprint(rightMemoryFootprintInBytes);
            int reqWLeft = resolutionLeft.width;
            int reqHLeft = resolutionLeft.height;
            int reqWRight = resolutionRight.width;
            int reqHRight = resolutionRight.height;

            for (int i = 0; i < pageCount; i++) {
                // Both tiles are committed to see whether the pair fits, then freed again.
                var tileLeft = currentTexturePages[i].Allocate(reqWLeft, reqHLeft, true);
                if (tileLeft != null) {
                    var tileRight = currentTexturePages[i].Allocate(reqWRight, reqHRight, true);
                    currentTexturePages[i].Free(tileLeft);
                    if (tileRight != null) {
                        currentTexturePages[i].Free(tileRight);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Given a memory footprint, allocates a texture with the appropriate dimensions using the buddy allocation scheme.
        /// If no texture is available returns null.
        /// </summary>
        /// <param name="memoryFootprintInBytes">Memory footprint in bytes</param>
        /// <returns></returns>
        public TextureAllocationResult BuddyAllocate(long memoryFootprintInBytes)
        {
            var resolution = TexturePoolingHelper.ComputeResolutionFromMemoryFootprint(memoryFootprintInBytes);
            int reqW = resolution.width;
            int reqH = resolution.height;
            return BuddyAllocate(reqW, reqH);
        }

        /// <summary>
        /// Given a desired texture with and height, allocates a texture with that dimension. Following the buddy allocation scheme.
        /// The resulting texture might be bigger than the required one, since buddy allocation requires both width and height to be equal.
        /// If no texture is available returns null.
        /// </summary>
        /// <param name="reqW">Texture width</param>
        /// <param name="reqH">Texture height</param>
        /// <returns></returns>
        public TextureAllocationResult BuddyAllocate(int reqW, int reqH)
        {
            for (int i = 0; i < pageCount; i++) {
                // A preview first, so a committing split is only made on a page known to have
                // room.
                var tile = currentTexturePages[i].BuddyAllocate(reqW, reqH, false);
                if (tile != null) {
                    tile = currentTexturePages[i].BuddyAllocate(reqW, reqH, true);
                    return new TextureAllocationResult()
                    {
                        tile = tile,
                        handle = renderTextures[i],
                        page = i,
                        offsetScale = new UnityEngine.Vector4((float)tile.x / (float)resolution, (float)tile.y / (float)resolution, (float)reqW / (float)resolution, (float)reqH / (float)resolution)
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Given the allocation vs the actual required size, generates two tiles - one texture per eye - with the appropriate size.
        /// </summary>
        public (TextureTile, TextureTile) GetTilesFromBuddyAllocation(TextureAllocationResult res, int reqW, int reqH)
        {
            var tileLeft = new TextureTile(res.tile.x, res.tile.y, reqW, reqH, res.page, res.tile.parent);
            var isRightBelow = (res.tile.width > res.tile.height);
            var tileRight = new TextureTile(isRightBelow ? res.tile.x + reqW : res.tile.x, isRightBelow ? res.tile.y : res.tile.y + reqH, reqW, reqH, res.page, res.tile.parent);

            return (tileLeft, tileRight);
        }

        /// <summary>
        /// Loads the given image into the given tile, inside the page. 
        /// </summary>
        public async Task Load(byte[] encodedImageData, TextureTile tile, int page, int reqW, int reqH)
        {
            // An out-of-range page index is ignored silently.
            if (page >= pageCount) return;
            // Marks the tile taken before the upload starts.
            tile.occupied = true;
            await AsyncTextureLoader.Instance.LoadTextureAsync(renderTextures[page], encodedImageData, tile.x, tile.y, 0, true, true, -1, false, 3f, 0, false);
        }

        public void Free(TextureAllocationResult info)
        {
            if (info != null) {
                currentTexturePages[info.page].Free(info.tile);
            }
        }

        public void Free(TextureTile tile, int pageId)
        {
            if (tile != null) {
                currentTexturePages[pageId].Free(tile);
            }
        }

        public int GetResolution() { return resolution; }

        /// <summary>
        /// Copies only the page references, so later changes to a tree also show in the stored
        /// copy.
        /// </summary>
        public void StoreCurrentTexturePages()
        {
            Array.Copy(currentTexturePages, previousTexturePages, currentTexturePages.Length);
        }

        public void RecoverCurrentTexturePages()
        {
            Array.Copy(previousTexturePages, currentTexturePages, currentTexturePages.Length);
        }
    }

}
