using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using IxsaRa.AsyncTextures.Types;
using IxsaRa.AsyncTextures.Utils;

namespace IxsaRa.AsyncTextures
{
    /// <summary>
    /// Decodes encoded images (PNG, JPEG, ...) off the main thread and uploads the pixels into render
    /// textures on the main thread, either at once or in bands of rows spread over several frames so
    /// that a large image does not stall one frame.
    /// </summary>
    public class AsyncTextureLoader
    {
        private static readonly Lazy<AsyncTextureLoader> instance_ = new Lazy<AsyncTextureLoader>(() => new AsyncTextureLoader());

        public static AsyncTextureLoader Instance
        {
            get
            {
                return instance_.Value;
            }
        }

        private readonly IAsyncImageDecoder decoder = new StbImageDecoder();

        /// <summary>
        /// Bytes of decoded images held while their upload is in flight.
        /// </summary>
        private long stagingBytes = 0;

        /// <summary>
        /// Size of the staging memory the loader holds right now, in bytes.
        /// </summary>
        public long GetTotalComputeBufferSize()
        {
            return Interlocked.Read(ref stagingBytes);
        }

        /// <summary>
        /// Decodes the image and writes it into destination with its lower left corner at (x, y) of
        /// mip level destinationMip. The rows are flipped so that row 0 is the image's bottom row, as
        /// Unity textures are stored. Interleaved uploads write sliceSize rows per frame; with
        /// autoCalibrate the band height adapts to stay within frameBudgetMs. The destination's format
        /// and mip chain are given, so mipCount and skipGammaCorrection only matter for new textures.
        /// </summary>
        public async Task LoadTextureAsync(RenderTexture destination,
                                           byte[] encodedData,
                                           int x,
                                           int y,
                                           int destinationMip,
                                           bool generateMips,
                                           bool nonInterleaved,
                                           int mipCount,
                                           bool autoCalibrate,
                                           float frameBudgetMs,
                                           int sliceSize,
                                           bool skipGammaCorrection)
        {
            DecodedImage image = await Decode(encodedData);
            try
            {
                await Upload(image, destination, x, y, destinationMip, nonInterleaved, sliceSize, autoCalibrate, frameBudgetMs);
                if (generateMips && destination.useMipMap)
                {
                    destination.GenerateMips();
                }
            }
            finally
            {
                Interlocked.Add(ref stagingBytes, -image.Data.Length);
            }
        }

        /// <summary>
        /// Decodes the image into a new render texture of its size. mipCount -1 gives the full chain,
        /// 0 or 1 none; skipGammaCorrection makes the texture linear instead of sRGB.
        /// </summary>
        public async Task<Texture> LoadTextureAsync(byte[] encodedData,
                                                   int mipCount,
                                                   bool generateMips,
                                                   bool nonInterleaved,
                                                   int sliceSize,
                                                   bool autoCalibrate,
                                                   float frameBudgetMs,
                                                   int destinationMip,
                                                   bool skipGammaCorrection)
        {
            DecodedImage image = await Decode(encodedData);
            try
            {
                GraphicsFormat format = skipGammaCorrection ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
                RenderTextureDescriptor desc = new RenderTextureDescriptor(image.Width, image.Height, format, 0);
                desc.useMipMap = mipCount != 0 && mipCount != 1;
                desc.autoGenerateMips = false;
                desc.mipCount = mipCount < 0 ? FullMipCount(image.Width, image.Height) : Math.Max(1, mipCount);
                desc.enableRandomWrite = true;
                RenderTexture texture = new RenderTexture(desc);
                texture.Create();

                await Upload(image, texture, 0, 0, destinationMip, nonInterleaved, sliceSize, autoCalibrate, frameBudgetMs);
                if (generateMips && texture.useMipMap)
                {
                    texture.GenerateMips();
                }
                return texture;
            }
            finally
            {
                Interlocked.Add(ref stagingBytes, -image.Data.Length);
            }
        }

        private async Task<DecodedImage> Decode(byte[] encodedData)
        {
            if (encodedData == null || encodedData.Length == 0)
                throw new ArgumentException("AsyncTextureLoader: no image data given.", nameof(encodedData));

            DecodedImage image;
            using (MemoryStream stream = new MemoryStream(encodedData, false))
            {
                image = await decoder.DecodeImageAsync(stream);
            }
            Interlocked.Add(ref stagingBytes, image.Data.Length);

            // Textures are only touched on the main thread.
            await MainThreadRegister.Context;
            return image;
        }

        private async Task Upload(DecodedImage image, RenderTexture destination, int x, int y, int destinationMip, bool nonInterleaved, int sliceSize, bool autoCalibrate, float frameBudgetMs)
        {
            int rowBytes = image.Width * 4;
            int bandRows = nonInterleaved || sliceSize <= 0 ? image.Height : Math.Min(sliceSize, image.Height);
            int row = 0;
            while (row < image.Height)
            {
                int rows = Math.Min(bandRows, image.Height - row);
                Stopwatch watch = Stopwatch.StartNew();

                // Texture row r (from the bottom) is decoded row Height-1-r (from the top).
                byte[] band = new byte[rows * rowBytes];
                for (int r = 0; r < rows; r++)
                {
                    int sourceRow = image.Height - 1 - (row + r);
                    Buffer.BlockCopy(image.Data, sourceRow * rowBytes, band, r * rowBytes, rowBytes);
                }
                Texture2D staging = new Texture2D(image.Width, rows, TextureFormat.RGBA32, false, true);
                staging.SetPixelData(band, 0);
                staging.Apply(false);
                Graphics.CopyTexture(staging, 0, 0, 0, 0, image.Width, rows, destination, 0, destinationMip, x, y + row);
                UnityEngine.Object.Destroy(staging);
                row += rows;

                if (row < image.Height)
                {
                    if (autoCalibrate && frameBudgetMs > 0f)
                    {
                        // Scale the band so the next one takes about the frame budget.
                        double elapsed = Math.Max(watch.Elapsed.TotalMilliseconds, 0.01);
                        bandRows = Math.Max(1, (int)(rows * frameBudgetMs / elapsed));
                    }
                    // The next band goes into a later frame.
                    await Task.Yield();
                    await MainThreadRegister.Context;
                }
            }
        }

        private static int FullMipCount(int width, int height)
        {
            int count = 1;
            int size = Math.Max(width, height);
            while (size > 1)
            {
                size >>= 1;
                count++;
            }
            return count;
        }
    }
}
