using System.IO;
using IxsaRa.AsyncTextures;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.GraphicsContent
{
    [Collection("Engine")]
    public class TexturePoolTests
    {
        public TexturePoolTests() { Player.Reset(); }

        [Fact]
        public void PoolAllocatesBuddiesFreesStoresAndCleansUp()
        {
            var pool = TexturePoolingManager.instance;
            pool.Initialize(1024, 2);

            var a = pool.Allocate(512, 512);
            Assert.Equal(0, a.page);
            Assert.Equal((0, 0, 512, 512), (a.tile.x, a.tile.y, a.tile.width, a.tile.height));
            Assert.Equal(new Vector4(0f, 0f, 0.5f, 0.5f), a.offsetScale);
            Assert.Equal(1024, a.handle.width);

            // A buddy pair of 256x256 tiles takes one 256x512 region (the free 512x512 quarter split once);
            // its two eye tiles lie one above the other.
            var buddy = pool.BuddyAllocate(256, 256);
            Assert.Equal((0, 512, 256, 512), (buddy.tile.x, buddy.tile.y, buddy.tile.width, buddy.tile.height));
            var (left, right) = pool.GetTilesFromBuddyAllocation(buddy, 256, 256);
            Assert.Equal((0, 512, 0, 768), (left.x, left.y, right.x, right.y));

            // Stored pages are the same trees, so a free made after storing survives the recovery.
            pool.StoreCurrentTexturePages();
            pool.Free(a);
            pool.RecoverCurrentTexturePages();
            var again = pool.Allocate(512, 512);
            Assert.Equal((0, 0, 0), (again.page, again.tile.x, again.tile.y));

            var cleanup = pool.Cleanup();
            Assert.True(Player.StepUntil(() => cleanup.IsCompleted));
            Assert.Equal(0, pool.GetResolution());
        }

        [Fact]
        public void CheckingWhetherAPairFitsReservesNothing()
        {
            var pool = TexturePoolingManager.instance;
            pool.Initialize(1024, 1);
            long half = (long)(512 * 512 * 5.32), whole = (long)(1024 * 1024 * 5.32);
            Assert.False(pool.CanAllocate(half, whole)); // the left one fits, the right one not
            Assert.True(pool.CanAllocate(half, half));
            Assert.NotNull(pool.Allocate(1024, 1024));
        }

        [Fact]
        public void FullPageSpillsToNextPageAndFreedQuartersMergeBack()
        {
            var pool = TexturePoolingManager.instance;
            pool.Initialize(512, 2);
            var quarters = new TextureAllocationResult[4];
            for (int i = 0; i < 4; i++)
            {
                quarters[i] = pool.Allocate(256, 256);
                Assert.Equal(0, quarters[i].page);
            }
            Assert.Equal(1, pool.Allocate(256, 256).page);
            Assert.Equal(1, pool.Allocate(256, 256).page);
            Assert.Null(pool.Allocate(512, 512));

            foreach (var q in quarters) pool.Free(q);

            // The freed quarters merged up to the root, so page 0 holds a whole page again.
            var whole = pool.Allocate(512, 512);
            Assert.Equal(0, whole.page);
            Assert.Equal((0, 0), (whole.tile.x, whole.tile.y));
        }

        [Fact]
        public void ASizeWithNoExactFitLeavesThePageWhole()
        {
            var pool = TexturePoolingManager.instance;
            pool.Initialize(64, 1);
            Assert.Null(pool.Allocate(48, 48));
            Assert.NotNull(pool.Allocate(64, 64));
        }

        [Fact]
        public void FootprintMapsToPowerOfTwoSizeOrNone()
        {
            // 1024x1024 RGBA with mips is about 1024*1024*4*1.33 bytes.
            var fit = TexturePoolingHelper.ComputeResolutionFromMemoryFootprint(5578424);
            Assert.Equal((1024, 1024), (fit.width, fit.height));
            // About 188 pixels snap to 256, a 16x16 square.
            var odd = TexturePoolingHelper.ComputeResolutionFromMemoryFootprint(1000);
            Assert.Equal((16, 16), (odd.width, odd.height));
        }

        [Fact]
        public void EncodedImageIsDecodedAndUploadedIntoItsTile()
        {
            byte[] png = ContentFiles.Png(4, 8, (x, y) => y == 0 ? new Color32(255, 0, 0, 255) : new Color32(0, (byte)(x * 30), 255, 255));

            var decoded = new StbImageDecoder().DecodeImageAsync(new MemoryStream(png));
            Assert.True(Player.StepUntil(() => decoded.IsCompleted));
            Assert.Equal((4, 8, 4 * 8 * 4), (decoded.Result.Width, decoded.Result.Height, decoded.Result.Data.Length));

            var pool = TexturePoolingManager.instance;
            pool.Initialize(64, 1);
            pool.Allocate(32, 32);
            // The page splits into squares and half-width tiles, so a 4x8 image fits a tile exactly.
            var slot = pool.Allocate(4, 8);
            var load = pool.Load(png, slot.tile, slot.page, 4, 8);
            Assert.True(Player.StepUntil(() => load.IsCompleted));
            Assert.True(load.IsCompletedSuccessfully);

            RenderTexture.active = slot.handle;
            var readBack = new Texture2D(4, 8, TextureFormat.RGBA32, false);
            readBack.ReadPixels(new Rect(slot.tile.x, slot.tile.y, 4, 8), 0, 0);
            RenderTexture.active = null;
            // Texture rows start at the bottom: the image's top (red) row is the tile's last row.
            Assert.Equal(new Color32(255, 0, 0, 255), (Color32)readBack.GetPixel(2, 7));
            Assert.Equal(new Color32(0, 90, 255, 255), (Color32)readBack.GetPixel(3, 0));
            Assert.Equal(0, AsyncTextureLoader.Instance.GetTotalComputeBufferSize());
        }
    }
}
