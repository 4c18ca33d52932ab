/*
 * Contract for decoding an image stream asynchronously into a DecodedImage, with optional
 * cancellation.
 */
using System.IO;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using IxsaRa.AsyncTextures.Types;

namespace IxsaRa.AsyncTextures
{
    public interface IAsyncImageDecoder
    {
        Task<DecodedImage> DecodeImageAsync(Stream input, CancellationToken cancellationToken = default);
    }

}
