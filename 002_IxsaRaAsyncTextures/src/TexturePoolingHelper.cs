using System;
using System.Collections.Generic;

namespace IxsaRa.AsyncTextures
{
    public static class TexturePoolingHelper
    {
        /// <summary>
        /// Mipmaps add about a third of the base level's memory.
        /// </summary>
        private const double MipFactor = 1.33; //Approximate mip overhead
        private const int BytesPerPixel = 4; //RGBA32

        /// <summary>
        /// Compute approximate width and height of a squared texture based on its memory footprint in bytes.
        /// The calculation includes mipmaps with approximately 4/3 memory overhead and assumes 4 bytes per pixel (RGBA32).
        /// </summary>
        /// <param name="footprintBytes">Memory footprint in bytes</param>
        /// <returns></returns>
        public static (int width, int height, List<(int width, int height)> allAttempts) ComputeResolutionFromMemoryFootprint(long footprintBytes)
        {
            // Zero or negative footprints are rejected.
            if (footprintBytes <= 0) throw new ArgumentOutOfRangeException(nameof(footprintBytes));

            double bytesPerPixelWithMipmaps = BytesPerPixel * MipFactor;
            double targetPixelsDouble = footprintBytes / bytesPerPixelWithMipmaps;

            // Snapped to the nearest power of two, e.g. 5,586,944 bytes / 5.32 gives about
            // 1,050,177 pixels, which becomes 1,048,576.
            long targetPixels = 1L << (int)Math.Max(0, Math.Round(Math.Log(targetPixelsDouble, 2)));
            var allAttempts = FindPowerOfTwoPairs(targetPixels);

            // A pixel count that is not a power of two has no pairs and would return
            // 0x0.
            if (allAttempts.Count == 0) {
                return (0, 0, allAttempts);
            }

            (int w, int h) best = (0, 0);
            // A square pair is preferred when one exists.
            foreach (var (w, h) in allAttempts) {
                if (w == h) {
                    best = (w, h);
                    break;
                }
            }

            // Otherwise the pair whose sides differ least is chosen, the earliest on a tie.
            if (best.w == 0) {
                long bestDiff = long.MaxValue;
                foreach (var p in allAttempts) {
                    long diff = Math.Abs((long)p.width - p.height);
                    if (diff < bestDiff) { bestDiff = diff; best = p; }
                }
            }

            return (best.w, best.h, allAttempts);
        }

        /// <summary>
        /// Given the target pixels, finds all powers of two pairs that multiply to it.
        /// </summary>
        /// <param name="targetPixels"></param>
        /// <returns></returns>
        private static List<(int width, int height)> FindPowerOfTwoPairs(long targetPixels)
        {
            var results = new List<(int, int)>();
            if (targetPixels <= 0) return results;

            // Width runs through every power of two up to 2^31; height is kept only if it is also
            // a power of two and fits an int.
            for (int exp = 0; exp <= 31; exp++) {
                long pow = (1L << exp);
                if (pow > targetPixels) break;
                if (targetPixels % pow == 0) {
                    long quotient = targetPixels / pow;
                    if (quotient > 0 && (quotient & (quotient - 1)) == 0) {
                        if (quotient <= int.MaxValue) results.Add(((int)pow, (int)quotient));
                    }
                }
            }

            return results;
        }
    }

}
