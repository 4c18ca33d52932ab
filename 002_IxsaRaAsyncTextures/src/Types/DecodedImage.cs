/*
 * Holds a decoded image's width, height and raw pixel bytes, with the format always reported as
 * RGBA32.
 */
using System.Numerics;
using UnityEngine;

namespace IxsaRa.AsyncTextures.Types
{
    public struct DecodedImage
    {
        public int Width { get; }
        public int Height { get; }

        public TextureFormat Format => TextureFormat.RGBA32;

        /// <summary>
        /// Keeps the caller's array itself, not a copy.
        /// </summary>
        public byte[] Data { get; }

        public DecodedImage(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }
    }

}
