/*
 * Describes a rectangle on a page as a node in a binary tree, linked to its parent and two
 * children. A tile is free only when it is an unoccupied leaf.
 */
using UnityEngine;

using IxsaRa.AsyncTextures.Types;

namespace IxsaRa.AsyncTextures;

public class TextureTile
{
    public TextureTile parent = null;
    public TextureTile left = null;
    public TextureTile right = null;

    public bool occupied = false;

    public int x;
    public int y;
    public int width;
    public int height;
    /// <summary>
    /// Starts at -1, but the constructor always replaces it with the given page id.
    /// </summary>
    public int pageId = -1;

    public TextureTile(int x,
        int y,
        int width,
        int height,
        int pageId,
        TextureTile parent = null)
    {
        this.parent = parent;
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
        this.pageId = pageId;
        occupied = false;
    }

    public bool IsLeaf => left == null && right == null;
    /// <summary>
    /// A tile with any child is never free, even if its own occupied flag is false.
    /// </summary>
    public bool IsFree => !occupied && IsLeaf;
}
