/*
 * Holds an allocation's RenderTexture handle, page number, tile and offset-scale vector together.
 */
using UnityEngine;
using IxsaRa.AsyncTextures.Types;

namespace IxsaRa.AsyncTextures;

public class TextureAllocationResult
{
    public RenderTexture handle;
    public int page;
    public TextureTile tile;
    public Vector4 offsetScale;
}
