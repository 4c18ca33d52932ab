/*
 * Decodes an image stream on a thread-pool task with StbImageSharp. It returns the width, height
 * and pixel bytes as a DecodedImage.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using IxsaRa.AsyncTextures.Types;

using StbImageSharp;

namespace IxsaRa.AsyncTextures;

public class StbImageDecoder : IAsyncImageDecoder {
    public Task<DecodedImage> DecodeImageAsync(Stream input, System.Threading.CancellationToken cancellationToken = default)
    {
        return Task.Run(async () => {
            Stream stream;
            if (input.CanSeek)
            {
                stream = input;
            }
            else
            {
                // Non-seekable input is first copied in full into memory, then rewound so decoding
                // starts at the first byte.
                stream = new MemoryStream();
                await input.CopyToAsync(stream);
                stream.Seek(0, SeekOrigin.Begin);
            }
            // Requesting RGBA gives four bytes per pixel for any source format, so a 2x2 image
            // yields 16 bytes.
            ImageResult imageData = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            return new DecodedImage(imageData.Width, imageData.Height, imageData.Data);
        });
    }
}
