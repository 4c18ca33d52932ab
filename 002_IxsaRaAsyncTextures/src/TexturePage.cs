namespace IxsaRa.AsyncTextures
{
    /// <summary>
    /// Binary tree allocator over one square page of the given resolution; every tile it creates
    /// carries this page's id.
    /// </summary>
    public class TexturePage
    {
        TextureTile root;
        int resolution;
        int id;

        public TexturePage(int resolution, int id)
        {
            this.resolution = resolution;
            this.id = id;
            root = new TextureTile(0, 0, resolution, resolution, id);
        }

        /// <summary>
        /// Allocates a new subregion from the root node that fits the requested dimensions.
        /// <br/> If commit is true, it actually splits the tree to mark the space as occupied.
        /// </summary>
        /// <param name="reqW">Requested width of the subregion</param>
        /// <param name="reqH">Requested height of the subregion</param>
        /// <param name="commit">False gives a preview of the tile</param>
        /// <returns></returns>
        public TextureTile Allocate(int reqW, int reqH, bool commit)
        {
            return Allocate(root, reqW, reqH, commit);
        }

        /// <summary>
        /// Allocates a new subregion from the given tile that fits the requested dimensions.
        /// <br/> If commit is true, it actually splits the tree to mark the space as occupied.
        /// </summary>
        /// <param name="tile">The current tile to check. Other tiles will be recursively checked</param>
        /// <param name="reqW">Requested width of the subregion</param>
        /// <param name="reqH">Requested height of the subregion</param>
        /// <param name="commit">False gives a preview of the tile</param>
        /// <returns></returns>
        public TextureTile Allocate(TextureTile tile, int reqW, int reqH, bool commit)
        {
            // Interior nodes hold no space themselves, so the search descends left first and falls
            // through to the right child only when the left subtree fails.
            if (!tile.IsLeaf) {
                if (tile.left != null) {
                    var left = Allocate(tile.left, reqW, reqH, commit);
                    if (left != null) return left;
                }

                if (tile.right != null) {
                    return Allocate(tile.right, reqW, reqH, commit);
                }
            }

            // An occupied leaf, or a split node that found nothing below, ends the search here.
            if (tile.occupied) return null;
            if (reqW > tile.width || reqH > tile.height) return null;

            // An exact fit is taken whole; only a committed request marks it occupied, so a
            // preview leaves the tree untouched.
            if (reqW == tile.width && reqH == tile.height) {
                if (commit) tile.occupied = true;
                return tile;
            }

            if (commit) {
                // Split along the longer side; odd lengths give the extra pixel to the right half,
                // e.g. width 5 splits into 2 and 3.
                if (tile.width >= tile.height) {
                    var splitWidth = tile.width / 2;
                    tile.left = new TextureTile(tile.x, tile.y, splitWidth, tile.height, id, tile);
                    tile.right = new TextureTile(tile.x + splitWidth, tile.y, tile.width - splitWidth, tile.height, id, tile);
                }
                else {
                    var splitHeight = tile.height / 2;
                    tile.left = new TextureTile(tile.x, tile.y, tile.width, splitHeight, id, tile);
                    tile.right = new TextureTile(tile.x, tile.y + splitHeight, tile.width, tile.height - splitHeight, id, tile);
                }
                // Recursion continues into the new left half, splitting again until a half matches
                // the request exactly, so sizes that never halve down to an exact match end in
                // null.
                var placed = Allocate(tile.left, reqW, reqH, commit);
                if (placed == null) {
                    tile.left = null;
                    tile.right = null;
                }
                return placed;
            }
            else {
                // A preview returns a detached tile at this leaf's corner without splitting, so it
                // only says the space is large enough, not that a committed call would land there.
                return new TextureTile(tile.x, tile.y, reqW, reqH, id);
            }
        }

        /// <summary>
        /// Allocates a new subregion (following the buddy allocation scheme) from the root node that fits the requested dimensions.
        /// <br/> If commit is true, it actually splits the tree to mark the space as occupied.
        /// </summary>
        /// <param name="reqW">Requested width of the subregion</param>
        /// <param name="reqH">Requested height of the subregion</param>
        /// <param name="commit">False gives a preview of the tile</param>
        /// <returns></returns>
        public TextureTile BuddyAllocate(int reqW, int reqH, bool commit)
        {
            return BuddyAllocate(root, reqW, reqH, commit);
        }

        /// <summary>
        /// Allocates a new subregion from the given tile that fits the requested dimensions.
        /// The tile will be 2 reqW x reqH sized at the maximum length.
        /// <br/> If commit is true, it actually splits the tree to mark the space as occupied.
        /// </summary>
        /// <param name="tile">The current tile to check. Other tiles will be recursively checked</param>
        /// <param name="reqW">Requested width of the subregion</param>
        /// <param name="reqH">Requested height of the subregion</param>
        /// <param name="commit">False gives a preview of the tile</param>
        /// <returns></returns>
        public TextureTile BuddyAllocate(TextureTile tile, int reqW, int reqH, bool commit)
        {
            if (!tile.IsLeaf) {
                if (tile.left != null) {
                    var left = BuddyAllocate(tile.left, reqW, reqH, commit);
                    if (left != null) return left;
                }

                if (tile.right != null) {
                    return BuddyAllocate(tile.right, reqW, reqH, commit);
                }
            }

            if (tile.occupied) return null;
            // A tile's size is taken from its longer side.
            int size = tile.width >= tile.height ? tile.width : tile.height;
            if (reqW * 2 > size) return null; //Max of request is the resolution
            if (reqW > tile.width || reqH > tile.height) return null;
            // A match is a tile exactly twice the request along one axis and equal along the
            // other, e.g. a 512x256 request fits a 1024x256 or a 512x512 tile.
            if (reqW * 2 == tile.width && reqH == tile.height || reqW == tile.width && reqH * 2 == tile.height) {
                if (commit) tile.occupied = true;
                return tile;
            }

            if (commit) {
                if (tile.width >= tile.height) {
                    var splitWidth = tile.width / 2;
                    tile.left = new TextureTile(tile.x, tile.y, splitWidth, tile.height, id, tile);
                    tile.right = new TextureTile(tile.x + splitWidth, tile.y, tile.width - splitWidth, tile.height, id, tile);
                }
                else {
                    var splitHeight = tile.height / 2;
                    tile.left = new TextureTile(tile.x, tile.y, tile.width, splitHeight, id, tile);
                    tile.right = new TextureTile(tile.x, tile.y + splitHeight, tile.width, tile.height - splitHeight, id, tile);
                }
                var placed = BuddyAllocate(tile.left, reqW, reqH, commit);
                if (placed == null) {
                    tile.left = null;
                    tile.right = null;
                }
                return placed;
            }
            else {
                // As in Allocate, a preview is a detached tile with the requested size, not the
                // doubled one, and no split happens.
                return new TextureTile(tile.x, tile.y, reqW, reqH, id);
            }
        }

        /// <summary>
        /// Frees the given tile.
        /// </summary>
        public void Free(TextureTile tile)
        {
            // Freeing a tile only clears its flag; space is returned to the parent when both
            // siblings are free.
            tile.occupied = false;
            TryMerge(tile.parent);
        }

        public void TryMerge(TextureTile tile)
        {
            if (tile == null) return;
            if (tile.left == null || tile.right == null) return;
            // Collapses the children and keeps walking up, so freeing the last tile in a subtree
            // can restore whole ancestors up to the root.
            if (tile.left.IsFree && tile.right.IsFree) {
                tile.left = null;
                tile.right = null;
                tile.occupied = false;
                TryMerge(tile.parent);
            }
        }

        /// <summary>
        /// Drops the tree; later calls on this page fail until a new page is built.
        /// </summary>
        public void Cleanup()
        {
            root = null;
        }
    }

}
