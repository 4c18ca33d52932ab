/*
 * Selects which level-of-detail nodes of one object are shown, loaded or unloaded from where the
 * camera is. Nodes are indexed by number, and the parallel arrays give each node's parent,
 * children, sibling, error, view status and hot flag; the cut list holds the nodes currently in
 * play. Traverse scores every cut node and fills the caller's PayloadDictionary queues, and the
 * caller then acts through Split, CollapseAndUpdate and DeleteNode, which move nodes between the
 * cut and deleteCandidate. Uniforms, visualization mode and up to six clipping planes are pushed
 * to every loaded handle. The arrays must be sized to nodes before Traverse runs, and Cleanup sets
 * them to null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.AsyncTextures;

namespace IxsaRa.GLoD
{
    public class GLoDObject : MonoBehaviour
    {
        /// <summary>
        /// Indexed by node number, as are all the parallel arrays below. Node is a struct, so
        /// changing one means copying the element, changing the copy and writing it back, as
        /// CreateGLBObject does.
        /// </summary>
        public List<Node> nodes = new List<Node>();

        /// <summary>
        /// Event type carrying the GameObject of a node handle, used for onLoaded and
        /// onStartCleanup.
        /// </summary>
        public class GameObjectEvent : UnityEvent<GameObject> { };
        /// <summary>
        /// The handle stays null until CreateGLBObject builds it, and id is copied into the
        /// handle's nodeId.
        /// </summary>
        public struct Node
        {
            public GLBObject handle;
            public GLoDConfig cfg;
            public int id;
        }

        /// <summary>
        /// Node indices currently selected. Split and the collapse methods add and remove entries,
        /// each add guarded by Contains so an index appears at most once, and Hide resets the list
        /// to the roots.
        /// </summary>
        public List<int> cut = new List<int>();
        public List<int> roots = new List<int>();

        /// <summary>
        /// Per-node error in model units, passed to CalculatePriority as edge_length and projected
        /// into a screen-space value there.
        /// </summary>
        public float[] errors;

        // Map Node number of parent for each node
        public int[] parents;

        // Map Node number of children for each node
        public List<List<int>> childrens;
        /// <summary>
        /// The one sibling of each node, or -1 when it has none. The collapse paths treat a node
        /// and its sibling as a pair.
        /// </summary>
        public int[] siblings;
        /// <summary>
        /// Screen-space error from the latest scoring, with rootErrorConstant added for roots.
        /// CanCollapse, the Payload priorities and GetSplitCandidateInfo read it.
        /// </summary>
        public float[] runtimeErrors;
        /// <summary>
        /// Cleared at the start of each Traverse and set for every node visited in the cut that
        /// frame. Collapsing clears it again, and CollapseSearch and Collapse rely on it to tell
        /// which nodes are active right now.
        /// </summary>
        public bool[] hot;

        /// <summary>
        /// Stamped into every Payload built here; nothing in this class changes it.
        /// </summary>
        public int traversalId;

        // Since @unity cannot assign streamer in GLoDRuntime, here we pass it to objects
        public GLoDRuntime streamer;

        /// <summary>
        /// Object-level config: its errorThreshold drives Traverse, its bounds are the default for
        /// GetBounds, and CreateGLBObject copies its materialConfig into each handle.
        /// </summary>
        public GLoDConfig cfg = new GLoDConfig();

        public int objectId = 0;

        /// <summary>
        /// Nodes whose handles Split has loaded. DeleteNode removes entries and
        /// InsertDeleteCandidates enumerates them.
        /// </summary>
        public List<int> nodesInMemory = new List<int>();

        /// <summary>
        /// Whether each node's box was in view at its last scoring.
        /// </summary>
        public bool[] status;

        /// <summary>
        /// Rebuilt on every Traverse from cut nodes that are below threshold or whose parent is out
        /// of view.
        /// </summary>
        public List<int> mustCollapse = new List<int>();

        /// <summary>
        /// Nodes taken out of the cut that may still hold loaded data. Traverse re-scores them into
        /// mightDelete or canDelete, and Split or a collapse that brings a node back into use
        /// removes it from here.
        /// </summary>
        public List<int> deleteCandidate = new List<int>();

        /// <summary>
        /// Triangles of loaded, rendered, in-view cut nodes, summed again from zero in each
        /// Traverse.
        /// </summary>
        public uint triangleCount;
        /// <summary>
        /// True while Split awaits loads; Hide waits until it is false.
        /// </summary>
        public bool loading = false;

        public uint leafCount;

        /// <summary>
        /// Scratch queue shared by CanCollapse and CollapseSearch, cleared before each search.
        /// </summary>
        private PayloadDictionary canCollapseQueue = new PayloadDictionary(6, false);

        public bool wantsToBeTraversed = true;

        /// <summary>
        /// Added to the runtime error of roots. For example, a root whose projected error is 12 is
        /// scored as 8012.
        /// </summary>
        private float rootErrorConstant = 8000f;

        public GameObjectEvent onLoaded = new GameObjectEvent();
        public GameObjectEvent onStartCleanup = new GameObjectEvent();

        #region Clipping Plane
        // note: these parameters should ideally be synchronize with GLoDShader.shader
        private bool infiniteClippingPlanes = false;
        /// <summary>
        /// Planes keyed by caller id. The shader arrays below are packed from it in dictionary
        /// order into at most six slots.
        /// </summary>
        private Dictionary<int, GLoDClippingPlane> clippingPlaneDict = new Dictionary<int, GLoDClippingPlane>();
        private Vector4[] clippingPlanePositions = new Vector4[6];
        private Vector4[] clippingPlaneNormals = new Vector4[6];
        private Matrix4x4[] clippingPlaneMatrices = new Matrix4x4[6];
        private Vector4[] clippingPlaneVisualizationParameters = new Vector4[6];
        private Color[] clippingPlaneHighlighColors = new Color[6];

        /// <summary>
        /// Number of enabled planes, capped at the six slots, recomputed only in
        /// EnableClippingPlane.
        /// </summary>
        private int activeClippingPlaneCount = 0;
        #endregion

        /// <summary>
        /// Checked by PreCache after each node, so StopPreCache ends the loop after the current
        /// node.
        /// </summary>
        private bool isCaching = false;
        /// <summary>
        /// Remembered so that handles created later by CreateGLBObject get the same mode.
        /// </summary>
        private int activeVisMode = 0;

        // Vis mode
        public Color objectColor = Color.white;
        /// <summary>
        /// Walks the nodes in index order and caches each node's data if its handle is not already
        /// cached, loaded or loading. Each visited node adds one to streamer.cachedglbNodesCount,
        /// including nodes that needed no work.
        /// </summary>
        public async Task PreCache()
        {
            isCaching = true;
            for (int i = 0; i < nodes.Count; i++)
            {
                // A handle created only for caching has its GameObject destroyed once the cache
                // step is done.
                bool flagForDeletion = false;
                if (nodes[i].handle == null)
                {
                    flagForDeletion = true;
                    CreateGLBObject(i);
                }
                if (!nodes[i].handle.IsCached() && !nodes[i].handle.loaded && !nodes[i].handle.loading)
                {
                    await nodes[i].handle.Cache();
                } else
                {
                    // Gives control back once per node even when nothing needs caching, so a long
                    // node list does not run in one go.
                    await Task.Yield();
                }

                if(flagForDeletion)
                {
                    Destroy(nodes[i].handle.gameObject);
                }
                streamer.cachedglbNodesCount++;

                // StopPreCache may have cleared the flag during the await above. Returning here
                // leaves it false.
                if (!isCaching)
                {
                    return;
                }
            }
            isCaching = false;
        }

        public void StopPreCache()
        {
            isCaching = false;
        }

        public void SetObjectId(int id)
        {
            // Handles created later take objectId in CreateGLBObject, so only existing handles are
            // updated here.
            objectId = id;
            foreach (Node node in nodes)
            {
                if (node.handle != null)
                {
                    node.handle.objectId = objectId;
                }
            }
            
        }

        /// <summary>
        /// Like the setters below, this reaches only handles that are already loaded. A node loaded
        /// afterwards gets the value only if it is set again.
        /// </summary>
        public void SetUniformBuffer(string name, ComputeBuffer buffer)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {

                    node.handle.SetUniformBuffer(name, buffer);
                }
            }
        }

        public void SetUniformBuffer(string name, GraphicsBuffer buffer)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {

                    node.handle.SetUniformBuffer(name, buffer);
                }
            }
        }

        public void SetUniformColor(string name, Color value)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {

                    node.handle.SetUniformColor(name, value);
                }
            }
        }

        public void SetUniformColorArray(string name, Color[] values)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {

                    node.handle.SetUniformColorArray(name, values);
                }
            }
        }

        public void SetUniformFloat(string name, float value)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {

                    node.handle.SetUniformFloat(name, value);
                }
            }
        }

        public void SetUniformFloatArray(string name, float[] values)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {

                    node.handle.SetUniformFloatArray(name, values);
                }
            }
        }

        public void SetUniformInteger(string name, int value)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {

                    node.handle.SetUniformInteger(name, value);
                }
            }
        }

        public void SetUniformMatrix(string name, Matrix4x4 value)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {

                    node.handle.SetUniformMatrix(name, value);
                }
            }
        }

        /// <summary>
        /// Forwards to the handle's SetUniformMatrixArray, under the same loaded-handles rule as
        /// the other setters.
        /// </summary>
        public void SetMatrixArray(string name, Matrix4x4[] values)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {
                    node.handle.SetUniformMatrixArray(name,values);
                }
            }
        }

        public void SetVector(string name, Vector4 value)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {
                    node.handle.SetUniformVector(name, value);
                }
            }
        }

        public void SetVectorArray(string name, Vector4[] values)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {
                    node.handle.SetUniformVectorArray(name, values);
                }
            }
        }


        /// <summary>
        /// Written into the config of every existing handle, loaded or not. Nodes that get a handle
        /// later are not changed here.
        /// </summary>
        public void SetAsyncTextureUploadMode(bool interleaved, int asyncUploadSliceSize = 1024)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null)
                {
                    node.handle.cfg.asyncInterleaved = interleaved;
                    node.handle.cfg.asyncSliceSize = asyncUploadSliceSize;
                }
            }
        }

        public void SetVisualizationMode(int mode)
        {
            // Stored before the loop so that CreateGLBObject applies this mode to later handles,
            // and objectColor is pushed before each handle switches mode.
            activeVisMode = mode;
            foreach (Node node in nodes)
            {
                if (node.handle != null)
                {
                    node.handle.objectColor = objectColor;
                    node.handle.SetVisualizationMode(mode);
                }
            }
        }

        /// <summary>
        /// Stops traversal, waits for any Split in progress, then hides every cut node and clears
        /// its hot and status flags. The cut is then reset to the roots, with their handles left
        /// hidden. Nodes dropped here do not go into deleteCandidate, and they stay in
        /// nodesInMemory.
        /// </summary>
        public async void Hide()
        {
            wantsToBeTraversed = false;

            while (loading)
            {
                // Polls once per continuation until Split resets loading, so the cut is not
                // cleared while Split is still adding children to it.
                await Task.Yield();
            }
            foreach (int c in cut)
            {
                Node node = nodes[c];
                if (node.handle != null)
                {
                    node.handle.ToggleSoft(true);
                }

                hot[c] = false;
                status[c] = false;
            }
            cut.Clear();
            deleteCandidate.Clear();
            foreach (int r in roots)
            {
                cut.Add(r);
            }
        }



        public void UnHide()
        {
            // Only reopens traversal; hidden nodes show again when Traverse and Split bring them
            // back.
            wantsToBeTraversed = true;
        }

        public void Cleanup()
        {
            // Lists and arrays are emptied first, then loaded handles are announced through
            // onStartCleanup and destroyed. Traverse reads hot.Length, so it cannot run again
            // until the arrays are rebuilt.
            cut.Clear();
            roots.Clear();
            mustCollapse.Clear();
            deleteCandidate.Clear();
            canCollapseQueue.Clear();


            errors = null;
            parents = null;
            childrens = null;
            siblings = null;
            runtimeErrors = null;
            hot = null;
            status = null;
            foreach (Node node in nodes)
            {
                if (node.handle != null)
                {
                    // Only loaded handles are cleaned up and destroyed here; the whole node list
                    // is then cleared.
                    if (node.handle.loaded)
                    {
                        this.onStartCleanup.Invoke(node.handle.gameObject);
                        node.handle.Cleanup(false);
                        Destroy(node.handle.gameObject);
                    }
                }
            }
            nodes.Clear();
        }

        /// <summary>
        /// Unloads one node's data and destroys its GameObject, and removes the id from
        /// deleteCandidate and nodesInMemory. The cut is left alone, so ids should come from the
        /// delete queues, which Traverse fills from deleteCandidate and InsertDeleteCandidates
        /// fills from nodesInMemory.
        /// </summary>
        public void DeleteNode(int id)
        {
            GLBObject handle = this.nodes[id].handle;
            if (handle != null)
            {
                this.onStartCleanup.Invoke(handle.gameObject);
                handle.Cleanup(false);
                this.deleteCandidate.Remove(id);
                this.nodesInMemory.Remove(id);
                Destroy(handle.gameObject);
            }
        }

        /// <summary>
        /// Picks a node to collapse for id and puts the error of the node that would then be shown
        /// in parentError. A root returns itself with its own error. A node whose sibling is hot,
        /// or that has none, returns itself with its parent's error. Otherwise the sibling's
        /// subtree is searched for a hot node that can collapse, and that node is returned with a
        /// freshly computed error for its parent. The result is -1 if id is not in the cut or the
        /// search finds nothing.
        /// </summary>
        public int CanCollapse(int id, Camera frustumCamera, Plane[] planes, ref float parentError)
        {
            if (!cut.Contains(id))
            {
                return -1;
            }

            int parent = parents[id];

            if (parent == -1)
            {
                parentError = runtimeErrors[id];
                return id;
            }

            int sibling = siblings[id];

            if (sibling != -1)
            {
                if (hot[sibling])
                {
                    parentError = runtimeErrors[parent];
                    return id;
                }
            }

            // A node without a sibling collapses alone into its parent.
            if (siblings[id] == -1)
            {
                parentError = runtimeErrors[parent];
                return id;
            }

            // The queue is shared with CollapseSearch and keeps entries between calls, so it is
            // cleared before each search.
            canCollapseQueue.Clear();

            // Example: id 5 has sibling 6, which is not hot, and 6's children 9 and 10 are both
            // hot, so 9 and 10 are queued. The popped one names its parent 6, whose error is then
            // scored.
            for (int i = 0; i < childrens[sibling].Count; i++)
            {
                int child = childrens[sibling][i];
                CollapseSearch(child);
            }

            int cid = -1;

            if (canCollapseQueue.Count > 0)
            {
                cid = canCollapseQueue.Pop().nodeId;
                parent = parents[cid];
                float t = 0;
                // Only the error output is used here; the view result is dropped. The root bonus
                // is added below, as in Traverse.
                CalculatePriority(nodes[parent].cfg, frustumCamera, planes, errors[parent], rootErrorConstant, out t);
                if (roots.Contains(parent))
                {
                    parentError = t + rootErrorConstant;
                }
                else
                {
                    parentError = t;
                }
            }

            return cid;
        }

        /// <summary>
        /// Depth-first search that queues a hot node when its sibling is also hot or it has none,
        /// and stops descending there. Any other node, including a hot one with a non-hot sibling,
        /// is searched through its children. Leaves with no children end the recursion.
        /// </summary>
        private void CollapseSearch(int id)
        {
            if (hot[id])
            {

                if (siblings[id] == -1)
                {
                    Payload pay = new Payload(id, traversalId, runtimeErrors[id]);
                    canCollapseQueue.Insert(pay);
                    return;
                }

                if (hot[siblings[id]])
                {
                    Payload pay = new Payload(id, traversalId, runtimeErrors[id]);
                    canCollapseQueue.Insert(pay);
                    return;
                }
            }

            for (int i = 0; i < childrens[id].Count; i++)
            {
                int child = childrens[id][i];
                CollapseSearch(child);
            }
        }

        /// <summary>
        /// Hides id and its sibling, moves both into deleteCandidate, then shows the parent and
        /// puts it in the cut. The triangle change goes into savedTriangleCount as hidden triangles
        /// added and parent triangles subtracted. For example, children of 300 and 200 visible with
        /// a parent of 150 gives +300 + 200 - 150 = +350.
        /// </summary>
        public void CollapseAndUpdate(int id, ref int savedTriangleCount)
        {
            if (!cut.Contains(id))
            {
                return;
            }

            GLBObject thisNode = nodes[id].handle;

            if (thisNode == null)
            {
                return;
            }

            // A root has no parent to fall back to, so it is only hidden. It stays in the cut and
            // the parent step below is skipped.
            if (parents[id] == -1)
            {
                if (thisNode.wantsToBeRendered)
                {
                    thisNode.ToggleSoft(true);
                    savedTriangleCount += (int)thisNode.cfg.triangleCount;
                }
                return;
            }

            int sibling = siblings[id];

            if (sibling == -1)
            {

                if (thisNode.wantsToBeRendered)
                {
                    thisNode.ToggleSoft(true);
                    savedTriangleCount += (int)thisNode.cfg.triangleCount;
                }
                cut.Remove(id);

                if (!deleteCandidate.Contains(id))
                {
                    deleteCandidate.Add(id);
                }
                hot[id] = false;
            }
            else
            {

                if (thisNode.wantsToBeRendered)
                {
                    thisNode.ToggleSoft(true);

                    savedTriangleCount += (int)thisNode.cfg.triangleCount;
                }
                cut.Remove(id);

                if (!deleteCandidate.Contains(id))
                {
                    deleteCandidate.Add(id);
                }
                hot[id] = false;
                GLBObject siblingNode = nodes[sibling].handle;
                if (siblingNode.wantsToBeRendered)
                {
                    siblingNode.ToggleSoft(true);
                    savedTriangleCount += (int)siblingNode.cfg.triangleCount;
                }

                // The sibling may already have left the cut, so it is removed only if present, but
                // it is still queued for deletion either way.
                if (cut.Contains(sibling))
                {
                    cut.Remove(sibling);
                    hot[sibling] = false;
                }

                if (!deleteCandidate.Contains(sibling))
                {
                    deleteCandidate.Add(sibling);
                }
            }

            int parent = parents[id];
            // The parent is expected to have a handle, as it does when its children came into the
            // cut through Split on a loaded parent.
            GLBObject parentNode = nodes[parent].handle;
            parentNode.ToggleSoft(false);
            if (!cut.Contains(parent))
            {
                cut.Add(parent);
                hot[parent] = true;
            }

            // The parent is back in use, so it must not be offered for deletion.
            deleteCandidate.Remove(parent);
            savedTriangleCount -= (int)parentNode.cfg.triangleCount;
        }

        /// <summary>
        /// Collapse step used by Traverse's mustCollapse pass. It does not count triangles or show
        /// the parent; the caller does that when true is returned. A node with a sibling collapses
        /// only when the sibling is also in mustCollapse, so the pair leaves the cut together.
        /// Otherwise it returns false and nothing changes.
        /// </summary>
        private bool Collapse(int id)
        {
            GLBObject node = nodes[id].handle;

            if (parents[id] == -1)
            {
                if (node.wantsToBeRendered)
                {
                    node.ToggleSoft(true);
                }
                return true;
            }

            int sibling = siblings[id];


            if (sibling == -1)
            {
                if (node.wantsToBeRendered)
                {
                    node.ToggleSoft(true);
                }
                cut.Remove(id);

                if (!deleteCandidate.Contains(id))
                {
                    deleteCandidate.Add(id);
                }
                hot[id] = false;

                return true;
            }
            else
            {
                // Collapsing only one of a pair would leave half of the parent's area with nothing
                // shown, so the caller is told false instead.
                if (!mustCollapse.Contains(sibling))
                {
                    return false;
                }

                if (node.wantsToBeRendered)
                {
                    node.ToggleSoft(true);
                }

                cut.Remove(id);

                if (!deleteCandidate.Contains(id))
                {
                    deleteCandidate.Add(id);
                }
                hot[id] = false;
                GLBObject siblingNode = nodes[sibling].handle;

                if (siblingNode.wantsToBeRendered)
                {
                    siblingNode.ToggleSoft(true);
                }

                if (cut.Contains(sibling))
                {
                    cut.Remove(sibling);
                    hot[sibling] = false;
                }

                if (!deleteCandidate.Contains(sibling))
                {
                    deleteCandidate.Add(sibling);
                }

                return true;
            }
        }

        /// <summary>
        /// Hides every hot node in the subtree under id and removes each from the cut. Non-hot
        /// inner nodes passed on the way are also queued for deletion. Hidden triangles are added
        /// to savedTriangleCount as unsigned values.
        /// </summary>
        private void CollapseRecursively(int id, ref uint savedTriangleCount)
        {
            if (hot[id])
            {

                GLBObject node = nodes[id].handle;
                if (node.wantsToBeRendered)
                {
                    node.ToggleSoft(true);

                    savedTriangleCount += node.cfg.triangleCount;
                }

                cut.Remove(id);

                if (!deleteCandidate.Contains(id))
                {
                    deleteCandidate.Add(id);
                }
                hot[id] = false;
            }
            else
            {

                // Leaves that are not hot are not queued here; only inner nodes along the path
                // are.
                if (childrens[id].Count > 0 && !deleteCandidate.Contains(id))
                {
                    deleteCandidate.Add(id);
                }

                for (int i = 0; i < childrens[id].Count; i++)
                {
                    int child = childrens[id][i];
                    CollapseRecursively(child, ref savedTriangleCount);
                }
            }
        }


        /// <summary>
        /// Adds the estimated effect of splitting id to the caller's running totals; the ref values
        /// are added to, not reset. If the node is loaded and shown, it adds the triangles of
        /// in-view children minus its own, the highest child error seen, and the memory of children
        /// not yet loaded. For example, a parent of 1000 triangles with in-view children of 800 and
        /// 900 adds 700. Otherwise the node itself would be loaded, so it adds its own triangles
        /// and memory and sets error to its own runtime error.
        /// </summary>
        public void GetSplitCandidateInfo(int id, ref int triangleCount, ref ulong memoryFootprint, ref float error)
        {

            // check object status
            GLBObject handle = nodes[id].handle;
            if (handle != null && handle.loaded && handle.wantsToBeRendered)
            {

                for (int i = 0; i < childrens[id].Count; i++)
                {
                    int child = childrens[id][i];
                    GLBObject childHandle = nodes[child].handle;

                    // Child status comes from the child scoring in Traverse, so it reflects the
                    // latest frame in which this node was checked.
                    if (status[child] == true)
                    {
                        triangleCount += (int)this.nodes[child].cfg.triangleCount;
                        if (runtimeErrors[child] > error)
                        {
                            error = runtimeErrors[child];
                        }
                    }


                    if (childHandle == null || (childHandle != null && !childHandle.loaded))
                    {
                        memoryFootprint += this.nodes[child].cfg.memoryFootprint;
                    }
                }

                triangleCount -= (int)handle.cfg.triangleCount;

            }
            else
            {

                triangleCount += (int)nodes[id].cfg.triangleCount;
                error = runtimeErrors[id];

                if (handle == null || (handle != null && !handle.loaded))
                {
                    memoryFootprint += nodes[id].cfg.memoryFootprint;
                }
            }
        }


        /// <summary>
        /// Same estimate as the overload above, and it also appends one texture footprint per child
        /// in child order, using 0 for a child already loaded. Split reads
        /// textureAllocationResults[i] by the same child index, and reads entry 0 when the node
        /// itself is loaded. In that branch an entry is appended only when the node is not already
        /// loaded.
        /// </summary>
        public void GetSplitCandidateInfo(int id, ref int triangleCount, ref ulong memoryFootprint, ref float error, ref List<ulong> textureMemoryFootprints)
        {

            // check object status
            GLBObject handle = nodes[id].handle;
            if (handle != null && handle.loaded && handle.wantsToBeRendered)
            {

                for (int i = 0; i < childrens[id].Count; i++)
                {
                    int child = childrens[id][i];
                    GLBObject childHandle = nodes[child].handle;

                    if (status[child] == true)
                    {
                        triangleCount += (int)this.nodes[child].cfg.triangleCount;
                        if (runtimeErrors[child] > error)
                        {
                            error = runtimeErrors[child];
                        }
                    }


                    if (childHandle == null || (childHandle != null && !childHandle.loaded))
                    {
                        memoryFootprint += this.nodes[child].cfg.memoryFootprint;
                        textureMemoryFootprints.Add(this.nodes[child].cfg.textureMemoryFootprint);
                    }
                    else
                    {
                        // child that is already loaded needs no texture memory
                        textureMemoryFootprints.Add(0);
                    }
                }

                triangleCount -= (int)handle.cfg.triangleCount;

            }
            else
            {

                triangleCount += (int)nodes[id].cfg.triangleCount;
                error = runtimeErrors[id];

                if (handle == null || (handle != null && !handle.loaded))
                {
                    memoryFootprint += nodes[id].cfg.memoryFootprint;
                    textureMemoryFootprints.Add(nodes[id].cfg.textureMemoryFootprint);
                }
            }
        }

        /// <summary>
        /// Builds a child GameObject at identity local transform under this object, adds a
        /// GLBObject, and copies into it the node config, this object's material config, and the
        /// managers, cache path, auth string and flags held by streamer. The GameObject is named
        /// after the fixture id, or after the url's file name when the fixture id is empty.
        /// </summary>
        private void CreateGLBObject(int id)
        {
            Node node = nodes[id];
            GameObject newModel = new GameObject(node.cfg.url);
            newModel.transform.parent = transform;
            newModel.transform.localPosition = Vector3.zero;
            newModel.transform.localRotation = Quaternion.identity;
            newModel.transform.localScale = Vector3.one;


            node.handle = newModel.AddComponent<GLBObject>();
            node.handle.asyncTextureUpload = node.cfg.asyncTextureUpload;
            node.handle.objectId = this.objectId;
            node.handle.nodeId = node.id;
            node.handle.replacementShaderRenderType = streamer.replacementShaderRenderType != "" ? streamer.replacementShaderRenderType : "";
            node.handle.cfg = node.cfg;
            // The object-level material config replaces whatever the node's own config carried.
            node.handle.cfg.materialConfig = cfg.materialConfig;
            node.handle.SetDefaultShader();
            node.handle.diskCachePath = streamer.diskCachePath;
            newModel.name = node.cfg.fixtureId == "" ? Path.GetFileNameWithoutExtension(node.cfg.url) : node.cfg.fixtureId;
            node.handle.texMngr = this.streamer.texMngr;
            node.handle.meshMngr = this.streamer.meshMngr;
            node.handle.memMngr = this.streamer.memMngr;
            node.handle.dataAuthString = this.streamer.dataAuthString;
            node.handle.streamer = this.streamer;
            node.handle.isGlodNode = true;
            node.handle.supportDoubleSided = this.streamer.supportDoubleSided;
            node.handle.SetFilenames();

            node.handle.objectColor = this.objectColor;
            // Applies the current colour and mode so a node created after SetVisualizationMode
            // matches the others.
            node.handle.SetVisualizationMode(this.activeVisMode);

            // Node is a struct, so the handle set on the local copy is kept only by writing the
            // copy back.
            nodes[id] = node;
        }

        /// <summary>
        /// Returns false if id is not in the cut. For a loaded, shown node it loads any missing
        /// children and puts them in the cut, then shows them and hides the parent. Otherwise it
        /// loads and shows the node itself. From its use here, ToggleSoft(true) hides a handle and
        /// ToggleSoft(false) shows it. Both loading flags are cleared at the end.
        /// </summary>
        public async Task<bool> Split(int id, List<TextureAllocationResult> textureAllocationResults = null)
        {
            if (!cut.Contains(id))
            {
                return false;
            }

            this.loading = true;
            if (nodes[id].handle != null && nodes[id].handle.loaded && nodes[id].handle.wantsToBeRendered)
            {
                for (int i = 0; i < childrens[id].Count; i++)
                {
                    int childId = childrens[id][i];

                    if (nodes[childId].handle == null)
                    {

                        CreateGLBObject(childId);
                    }

                    if (!nodes[childId].handle.loaded)
                    {
                        // textureAllocationResults must then hold one entry per child, in child
                        // order, as built by the GetSplitCandidateInfo overload that collects
                        // texture footprints.
                        await nodes[childId].handle.Load(false, textureAllocationResults == null ? null : textureAllocationResults[i]);

                        // Plane changes only reach handles that were already loaded, so a newly
                        // loaded node is given the current planes here.
                        if (this.activeClippingPlaneCount > 0)
                        {
                            nodes[childId].handle.EnableClippingPlanesInShader(true);
                            nodes[childId].handle.UpdateClippingPlanesInShader(clippingPlaneMatrices, infiniteClippingPlanes, activeClippingPlaneCount);
                            nodes[childId].handle.UpdateClippingPlaneVisualizationInShader(clippingPlaneHighlighColors, clippingPlaneVisualizationParameters);

                        } else if (this.activeClippingPlaneCount == 0)
                        {
                            nodes[childId].handle.EnableClippingPlanesInShader(false);
                        }
                        this.onLoaded.Invoke(nodes[childId].handle.gameObject);
                        nodesInMemory.Add(childId);
                    }
                    if (!cut.Contains(childId))
                    {
                        cut.Add(childId);
                    }

                }

                // Children are shown only after every one of them has loaded, so the parent stays
                // visible until its whole replacement is ready.
                for (int i = 0; i < childrens[id].Count; i++)
                {
                    int childId = childrens[id][i];
                    nodes[childId].handle.ToggleSoft(false);

                    // Children back in use must not be deleted.
                    deleteCandidate.Remove(childId);
                }

                nodes[id].handle.ToggleSoft(true);
                cut.Remove(id);

            }
            else
            {
                if (nodes[id].handle == null)
                {
                    CreateGLBObject(id);
                }
                if (!nodes[id].handle.loaded)
                {
                    await nodes[id].handle.Load(false, textureAllocationResults == null ? null : textureAllocationResults[0]);
                    if (this.activeClippingPlaneCount > 0)
                    {
                        nodes[id].handle.EnableClippingPlanesInShader(true);
                        nodes[id].handle.UpdateClippingPlanesInShader(clippingPlaneMatrices, infiniteClippingPlanes, activeClippingPlaneCount);
                        nodes[id].handle.UpdateClippingPlaneVisualizationInShader(clippingPlaneHighlighColors, clippingPlaneVisualizationParameters);

                    }
                    else if (this.activeClippingPlaneCount == 0)
                    {
                        nodes[id].handle.EnableClippingPlanesInShader(false);
                    }
                    this.onLoaded.Invoke(nodes[id].handle.gameObject);
                    nodesInMemory.Add(id);
                }

                nodes[id].handle.ToggleSoft(false);

                if (!cut.Contains(id))
                {
                    cut.Add(id);
                }
            }
            this.loading = false;
            this.streamer.loading = false;
            return true;
        }

        /// <summary>
        /// Scores every cut node against the camera and routes it into the caller's queues, then
        /// applies the forced collapses and re-scores the delete candidates. It returns true when
        /// no cut node's view status changed and no forced collapse happened under an in-view
        /// parent. A caller can take that as a sign the cut has settled.
        /// </summary>
        public bool Traverse(Camera frustumCamera, Plane[] planes, PayloadDictionary mustSplit, PayloadDictionary mightCollapse, PayloadDictionary mightDelete, PayloadDictionary canCollapse, PayloadDictionary canDelete)
        {
            // Hot marks only nodes seen in this pass, which CollapseSearch and the mustCollapse
            // pass depend on.
            for (int i = 0; i < this.hot.Length; i++)
            {
                this.hot[i] = false;
            }
            this.mustCollapse.Clear();
            this.triangleCount = 0;

            bool convergence = true;

            for (int i = 0; i < cut.Count; i++)
            {
                int id = cut[i];
                GLBObject handle = nodes[id].handle;

                float error = 0;
                bool currentStatus = CalculatePriority(nodes[id].cfg, frustumCamera, planes, errors[id], rootErrorConstant, out error);
                // Any change in view status since the last frame marks the pass as not converged.
                convergence &= status[id] == currentStatus;

                status[id] = currentStatus;

                if (this.roots.Contains(id))
                {
                    error += rootErrorConstant;
                }
                this.runtimeErrors[id] = error;
                hot[id] = true;

                int parent = parents[id];
                bool parentStatus = currentStatus;

                // A root has no parent to score, so it goes to mightDelete instead.
                if (parent == -1)
                {
                    Payload pay = new Payload(id, traversalId, runtimeErrors[id]);
                    mightDelete.Insert(pay);
                }
                else
                {
                    float parentError = 0;

                    parentStatus = CalculatePriority(nodes[parent].cfg, frustumCamera, planes, errors[parent], rootErrorConstant, out parentError);

                    status[parent] = parentStatus;

                    // The parent gets the root bonus only when it is in view, while the node
                    // itself at the top of the loop gets it regardless of view.
                    if (this.roots.Contains(parent)) 
                    {
                        if (parentStatus)
                        {
                            parentError += rootErrorConstant;
                        }
                    }
                    
                    this.runtimeErrors[parent] = parentError;
                }
                
                bool markedForCollapse = false;

                // Below threshold or parent out of view means the node should fold into its
                // parent. Roots are never queued, since one level must always stay.
                if (error < cfg.errorThreshold || !parentStatus)
                {
                    // we need always a parent
                    if (parent != -1)
                    {
                        mustCollapse.Add(id);
                        markedForCollapse = true;
                    }
                }

                if (!markedForCollapse && handle != null && handle.loaded)
                {
                    Payload pay = new Payload(id, traversalId, error);
                    // With the parent in view, collapsing is optional (mightCollapse); with it out
                    // of view, it is allowed outright (canCollapse).
                    if (parentStatus)
                    {
                        mightCollapse.Insert(pay);
                    }
                    else
                    {
                        canCollapse.Insert(pay);
                    }
                }

                // Only in-view nodes count triangles or ask to split.
                if (status[id])
                {
                    if (handle != null && handle.loaded)
                    {
                        if (handle.wantsToBeRendered)
                        {
                            triangleCount += handle.cfg.triangleCount;
                        }
                    }
                    if (error > cfg.errorThreshold)
                    {
                        if (handle != null && handle.loaded)
                        {
                            if (handle.wantsToBeRendered)
                            {
                                // Each child is scored so it can be checked whether splitting
                                // helps. missingChild counts children out of view, and
                                // splitableChild counts those still above threshold.
                                int splitableChild = 0;
                                int missingChild = childrens[id].Count;
                                float smallerErrorChild = float.MaxValue;
                                for (int j = 0; j < childrens[id].Count; j++)
                                {
                                    int child = childrens[id][j];
                                    float childError = 0;

                                    currentStatus = CalculatePriority(nodes[child].cfg, frustumCamera, planes, errors[child], rootErrorConstant, out childError);
                                    runtimeErrors[child] = childError;
                                    if (currentStatus)
                                    {
                                        missingChild--;
                                    }
                                    if (childError > cfg.errorThreshold)
                                    {
                                        splitableChild++;
                                        if (childError < smallerErrorChild)
                                        {
                                            smallerErrorChild = childError;
                                        }
                                    }

                                    status[child] = currentStatus;
                                }

                                // Example with threshold 10: three children with view flags true,
                                // false, false and errors 5, 20, 30 give missingChild 2 and
                                // splitableChild 2, so the node is queued to split.
                                if (splitableChild > 0 && missingChild < childrens[id].Count)
                                {
                                    Payload pay = new Payload(id, traversalId, error);
                                    mustSplit.Insert(pay);
                                }
                            }
                            else
                            {
                                // A loaded node in the cut that is hidden (after Hide or a root
                                // collapse) is shown again by Split.
                                mustSplit.Insert(new Payload(id, traversalId, error));
                            }
                        }
                        else
                        {
                            // With no loaded handle, splitting means loading this node itself,
                            // which Split does in its else branch.
                            Payload pay = new Payload(id, traversalId, error);
                            mustSplit.Insert(pay);
                        }
                    }
                }
            }

            //Clean previous cut - must collapse
            foreach (int id in mustCollapse)
            {
                int parent = parents[id];
                // Only nodes visited this pass are collapsed. Collapse edits the cut, which is
                // safe because this loop walks mustCollapse.
                if (hot[id])
                {
                    bool collapsed = Collapse(id);

                    // A collapse under a parent that is in view changes what is shown, so the pass
                    // is marked as not converged.
                    if (status[parent])
                    {
                        convergence &= !collapsed;
                    }

                    if (collapsed)
                    {
                        // The parent takes over from the collapsed nodes and is marked hot so
                        // later steps treat it as active.
                        nodes[parent].handle.ToggleSoft(false);

                        if (!cut.Contains(parent))
                        {
                            cut.Add(parent);
                            hot[parent] = true;
                        }

                    }
                    else
                    {
                        // The sibling did not also need collapsing, so the node is offered as an
                        // optional collapse instead.
                        Payload pay = new Payload(id, traversalId, runtimeErrors[id]);
                        mightCollapse.Insert(pay);
                    }
                }  
            }


            //Clean delete candidate
            foreach (int id in deleteCandidate)
            {
                // Delete candidates are re-scored each pass. Those in view stay optional deletes,
                // and those out of view become deletable.
                float error = 0;
                bool newStatus = CalculatePriority(nodes[id].cfg, frustumCamera, planes, errors[id], rootErrorConstant, out error);
                status[id] = newStatus;

                this.runtimeErrors[id] = error;
                Payload pay = new Payload(id, traversalId, error);
                if (newStatus)
                {
                    mightDelete.Insert(pay);
                }
                else
                {
                    canDelete.Insert(pay);
                }


            }

            return convergence;
        }

        /// <summary>
        /// Queues every loaded node for deletion and overwrites its runtime error with errors
        /// scaled by 0.0001, so a stored error of 50 becomes 0.005.
        /// </summary>
        public void InsertDeleteCandidates(PayloadDictionary canDelete)
        {
            foreach (int n in nodesInMemory)
            {
                runtimeErrors[n] = errors[n]*0.0001f;
                Payload pay = new Payload(n, traversalId, runtimeErrors[n]);
                canDelete.Insert(pay);
            }
        }

        /// <summary>
        /// Returns whether the node's box counts as in view and outputs its screen-space error. The
        /// box is out of view if, in infinite mode, any enabled plane has it fully behind it.
        /// Otherwise it is in view when the camera sits inside it or it touches the frustum planes.
        /// The error is the angle the edge spans at the box centre, as a fraction of the vertical
        /// field of view, times the screen width in pixels.
        /// </summary>
        private bool CalculatePriority(GLoDConfig cfg, Camera frustumCamera, Plane[] planes, float edge_length, float root_error_constant, out float error)
        {
            // load bounding box
            Bounds bounds = GetBoundsv2(cfg);

            bool frustum = false;

            bool adjustDistForNewFovMetric = false;
            bool clippedByInfiniteClippingPlane = false;

            if (infiniteClippingPlanes)
            {
                // we test if the bounding box is culled by any clipping plane (in infinite mode).
                // Here we use simple v 2.0 test
                // https://cesium.com/blog/2017/02/02/tightly-packed-tilesets/#clipping-planes

                foreach (int v in clippingPlaneDict.Keys)
                {
                    GLoDClippingPlane clippingPlane = clippingPlaneDict[v];
                    if (clippingPlane.enabledFlag)
                    {
                        // check whether any point of bounding box is clipped by clipping plane
                        if (clippingPlane.IsBoxBehind(bounds.center, bounds.extents))
                        {
                            frustum = false;
                            clippedByInfiniteClippingPlane = true;
                            break;
                        }
                    }
                }
            }

            // A plane-culled box skips both tests and stays out of view, though its error is still
            // computed below.
            if (!clippedByInfiniteClippingPlane)
            {
                // here we check whether the camera center is inside the bounding box.
                if (frustumCamera.transform.position.x > bounds.min.x && frustumCamera.transform.position.y > bounds.min.y && frustumCamera.transform.position.z > bounds.min.z
                    && frustumCamera.transform.position.x < bounds.max.x && frustumCamera.transform.position.y < bounds.max.y && frustumCamera.transform.position.z < bounds.max.z)
                {

                    // determine if we need to change the distance metric
                    if (cfg.useNewErrorMetric)
                    {
                        // check if angle between camera and object is greater than 90 degrees
                        // dot product between camera forward vector and (camera to bbox center) vector
                        Vector3 camera_forward = frustumCamera.transform.forward;
                        Vector3 camera_to_bbox_center = (bounds.center - frustumCamera.transform.position).normalized;
                        // Only when the camera is inside the box: if the box centre lies behind
                        // the camera, the distance below is replaced by the near clip plane.
                        adjustDistForNewFovMetric = (Vector3.Dot(camera_forward, camera_to_bbox_center) < 0.0f);
                    }

                    frustum = true;
                }
                // careful, there may be a discrepancy between a GameObject's position and the center of its bounding box

                // ok so no clipping planes + camera inside bounds -> don't unload this node for sure
                if (!frustum)
                {
                    frustum = GeometryUtility.TestPlanesAABB(planes, bounds);
                }
            }

            // compute projection error
            {
                // Note that here the distance is defined from camera to the object's bounding box center
                float edge = edge_length;
                // With a near plane of 0.3, an edge of 1, a 60 degree view and 1920 pixels, that
                // gives about 2 * atan(1.667) / 1.047 * 1920, roughly 3777.
                float distance = adjustDistForNewFovMetric ? frustumCamera.nearClipPlane : Vector3.Distance(bounds.center, frustumCamera.transform.position);
                float fov = frustumCamera.fieldOfView;
                int width = Screen.width;
                float fovRadians = fov * Mathf.PI / 180f;

                // Example: edge 1, distance 10, 60 degree view, width 1920 gives 2 * atan(0.05) /
                // 1.047 * 1920, about 183. At distance 0 the atan reaches pi/2, so the error is pi
                // / fov * width, or 5760 here.
                float e = (2f * Mathf.Atan(edge / (2f * distance)) / (fovRadians) * width);
                error = e;

                // Only a uniform local scale multiplies the error; any other scale leaves it as
                // computed.
                if (gameObject.transform.localScale.x == gameObject.transform.localScale.y && gameObject.transform.localScale.x == gameObject.transform.localScale.z)
                {
                    error *= gameObject.transform.localScale.x;
                }

                // return bounding box culling state
                return frustum;
            }
        }


        /// <summary>
        /// Builds a box from the config's centre and size, taken from this object's cfg when none
        /// is given. The centre goes through position, rotation and local scale, and the size
        /// through rotation and scale only, with each component made positive.
        /// </summary>
        public Bounds GetBounds(GLoDConfig inputConfig = null)
        {
            GLoDConfig config = inputConfig == null ? cfg : inputConfig;

            Matrix4x4 mat = Matrix4x4.TRS(gameObject.transform.position, gameObject.transform.rotation, gameObject.transform.localScale);

            Vector3 transformedCenter = mat.MultiplyPoint(config.bboxCenter);

            mat = Matrix4x4.TRS(Vector3.zero, gameObject.transform.rotation, gameObject.transform.localScale);

            Vector3 transformedSize = mat.MultiplyPoint(config.bboxSize);
            transformedSize = new Vector3
            {
                x = Mathf.Abs(transformedSize.x),
                y = Mathf.Abs(transformedSize.y),
                z = Mathf.Abs(transformedSize.z)
            };

            Bounds newBox = new Bounds(transformedCenter, transformedSize);
            return newBox;
        }

        /// <summary>
        /// Transforms all eight corners of the config's box with position, rotation and lossy
        /// scale, then grows a box around them. A rotated box thus gets an axis-aligned bound
        /// enclosing it; a unit cube turned 45 degrees about Y spans about 1.414 in x and z.
        /// CalculatePriority uses this version.
        /// </summary>
        public Bounds GetBoundsv2(GLoDConfig inputConfig = null)
        {
            GLoDConfig config = inputConfig == null ? cfg : inputConfig;

            Bounds origBounds = new Bounds(config.bboxCenter, config.bboxSize);
            Vector3[] newCorners = new Vector3[8];
            Vector3 origin = origBounds.min;
            Vector3 extent = origBounds.max;

            Transform t = gameObject.transform;
            Matrix4x4 mat = Matrix4x4.TRS(t.position, t.rotation, t.lossyScale);

            newCorners[0] = mat.MultiplyPoint3x4(new Vector3(origin.x, origin.y, origin.z));
            newCorners[1] = mat.MultiplyPoint3x4(new Vector3(extent.x, origin.y, origin.z));
            newCorners[2] = mat.MultiplyPoint3x4(new Vector3(origin.x, extent.y, origin.z));
            newCorners[3] = mat.MultiplyPoint3x4(new Vector3(extent.x, extent.y, origin.z));
            newCorners[4] = mat.MultiplyPoint3x4(new Vector3(origin.x, origin.y, extent.z));
            newCorners[5] = mat.MultiplyPoint3x4(new Vector3(extent.x, origin.y, extent.z));
            newCorners[6] = mat.MultiplyPoint3x4(new Vector3(origin.x, extent.y, extent.z));
            newCorners[7] = mat.MultiplyPoint3x4(new Vector3(extent.x, extent.y, extent.z));

            Bounds newBounds = new Bounds(newCorners[0], Vector3.zero);

            for (int i = 1; i < 8; i++)
            {
                newBounds.Encapsulate(newCorners[i]);
            }

            return newBounds;
        }

        #region Clipping Plane Controls
        /// <summary>
        /// Adding an id that is already registered does nothing, including its enabled flag.
        /// </summary>
        public void RegisterClippingPlane(int id, bool enabledFlag, Matrix4x4 matrix, Vector3 position, Vector3 normal, Vector2 dimensions)
        {
            if (!clippingPlaneDict.ContainsKey(id))
            {
                clippingPlaneDict.Add(id, new GLoDClippingPlane(matrix, position, normal, dimensions));
                EnableClippingPlane(id, enabledFlag);
            }
        }
        /// <summary>
        /// Sets one plane's flag, recounts the enabled planes up to the six slots, and pushes
        /// planes and visualization to loaded handles, or turns clipping off when none are enabled.
        /// With eight enabled planes the count stays at 6. An unknown id changes nothing.
        /// </summary>
        public void EnableClippingPlane(int id, bool flag)
        {

            if (clippingPlaneDict.ContainsKey(id))
            {
                clippingPlaneDict[id].enabledFlag = flag;

                activeClippingPlaneCount = 0;
                foreach (int v in clippingPlaneDict.Keys)
                {
                    if (clippingPlaneDict[v].enabledFlag && activeClippingPlaneCount < clippingPlaneMatrices.Length)
                    {
                        ++activeClippingPlaneCount; 
                    }
                }

                if (activeClippingPlaneCount > 0)
                {
                    EnableClippingPlanesInShader(true);
                    UpdateClippingPlanesInShader();
                    UpdateClippingPlaneVisualizationInShader();
                }
                else if(activeClippingPlaneCount == 0)
                {
                    EnableClippingPlanesInShader(false);
                }
            }
        }

        /// <summary>
        /// Reaches only loaded handles; Split applies the current state to handles that load later.
        /// </summary>
        private void EnableClippingPlanesInShader(bool flag)
        {
            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {
                    node.handle.EnableClippingPlanesInShader(flag);
                }
            }
        }

        /// <summary>
        /// Refreshes the packed matrices only. The count is not recomputed, and unknown ids are
        /// ignored.
        /// </summary>
        public void UpdateClippingPlanePosition(int id, Matrix4x4 matrix, Vector3 position, Vector3 normal)
        {
            if (clippingPlaneDict.ContainsKey(id))
            {
                clippingPlaneDict[id].matrix = matrix;
                clippingPlaneDict[id].position = position;
                clippingPlaneDict[id].normal = normal;

                UpdateClippingPlanesInShader();
            }
        }

        /// <summary>
        /// Packs the enabled planes in dictionary order into slots 0 to 5. Planes count as infinite
        /// only when every enabled one is. Enabled planes past the sixth are not packed.
        /// </summary>
        private void UpdateClippingPlanesInShader()
        {
            // Starts true so that any enabled plane without the infinite flag switches it off.
            // With no enabled planes it stays true, but CalculatePriority then finds no enabled
            // plane to cull with.
            infiniteClippingPlanes = true;

            int cp_idx = 0;
            foreach (int v in clippingPlaneDict.Keys)
            {
                GLoDClippingPlane clippingPlane = clippingPlaneDict[v];

                // Slots past the enabled planes keep their earlier contents; only the count passed
                // with them shows how many were refreshed.
                if (clippingPlane.enabledFlag && cp_idx < clippingPlaneMatrices.Length)
                {
                    clippingPlaneMatrices[cp_idx] = clippingPlane.matrix;
                    clippingPlanePositions[cp_idx] = new Vector4(clippingPlane.position.x, clippingPlane.position.y, clippingPlane.position.z, 1);
                    clippingPlaneNormals[cp_idx] = new Vector4(clippingPlane.normal.x, clippingPlane.normal.y, clippingPlane.normal.z, 0);

                    if (this.infiniteClippingPlanes && !clippingPlane.infiniteFlag)
                    {
                        this.infiniteClippingPlanes = false;
                    }
                    cp_idx++;
                }
            }

            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {
                    // Only the matrices, the infinite flag and the count reach the handles. The
                    // count is the one last computed in EnableClippingPlane.
                    node.handle.UpdateClippingPlanesInShader(clippingPlaneMatrices, this.infiniteClippingPlanes, this.activeClippingPlaneCount);
                }
            }
        }

        /// <summary>
        /// Stores colour, distance, falloff and highlight flag for one plane and pushes them;
        /// unknown ids are ignored.
        /// </summary>
        public void UpdateClippingPlaneVisualization(int id, Color planeColor, float planeMaxDistance = 0.5f, float planeFalloffFactor = 2.0f, bool enablePlaneHighlighting = true)
        {
            if (clippingPlaneDict.ContainsKey(id))
            {
                clippingPlaneDict[id].planeColor = planeColor;
                clippingPlaneDict[id].planeMaxDistance = planeMaxDistance;
                clippingPlaneDict[id].planeFalloffFactor = planeFalloffFactor;
                clippingPlaneDict[id].enablePlaneHighlighting = enablePlaneHighlighting;

                UpdateClippingPlaneVisualizationInShader();
            }
        }

        private void UpdateClippingPlaneVisualizationInShader()
        {
            // Packs in the same dictionary order as UpdateClippingPlanesInShader, so slot i refers
            // to the same plane in both sets of arrays.
            int cp_idx = 0;
            foreach (int v in clippingPlaneDict.Keys)
            {
                GLoDClippingPlane clippingPlane = clippingPlaneDict[v];

                if (clippingPlane.enabledFlag && cp_idx < clippingPlaneHighlighColors.Length)
                {
                    clippingPlaneHighlighColors[cp_idx] = clippingPlane.planeColor;
                    // Packed as highlight flag (1 on, -1 off), maximum distance, falloff factor,
                    // and 1.
                    clippingPlaneVisualizationParameters[cp_idx] = new Vector4(clippingPlane.enablePlaneHighlighting ? 1 : -1, clippingPlane.planeMaxDistance, clippingPlane.planeFalloffFactor, 1);
                    cp_idx++;
                }
            }

            foreach (Node node in nodes)
            {
                if (node.handle != null && node.handle.loaded)
                {
                    node.handle.UpdateClippingPlaneVisualizationInShader(clippingPlaneHighlighColors, clippingPlaneVisualizationParameters);
                }
            }
        }
        #endregion
    }
}
