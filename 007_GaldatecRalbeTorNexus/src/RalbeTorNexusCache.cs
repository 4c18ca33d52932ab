/*
 * A traverser fills candidates with node ids and errors, then calls updateCacheFromTraverser, or
 * updateCache for an object with its own budget. That pass marks nodes for eviction in
 * nodesToDelete and starts a loadNode coroutine for each accepted candidate. loadNode fetches the
 * byte ranges through fetchRange, from disk first and over HTTP otherwise, decodes them with
 * decodeNode and stores the result in nodes. Each node's state lives in mesh.status: requestNode
 * moves it from EMPTY to PENDING, loadNode to LOADED or back to EMPTY, and cleanUpNodesToDelete
 * back to EMPTY. Initialize must run first, since it sets mesh and sizes nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Galdatec.RalbeTorNexus
{
    /// <summary>
    /// Node cache of one RalbeTorNexusMesh: downloads the byte ranges of requested nodes (or reads
    /// them from the disk cache), decodes them into NexusNode buffers ready for the patch meshes,
    /// and evicts nodes so that the memory in use stays within the budget.
    /// Node data layout (uncompressed): positions (float x3), texture coordinates (float x2) if the
    /// signature has them, normals (int16 x3) if present, colors (byte x4) if present, then the
    /// faces as 16-bit indices (x3). Each node's texture is the image stored between two entries of
    /// the mesh's texture table.
    /// </summary>
    public class RalbeTorNexusCache : MonoBehaviour
    {
        /// <summary>
        /// One node the traverser wants loaded; updateCacheFromTraverser requests candidates in
        /// descending order of error.
        /// </summary>
        public class Candidate
        {
            public uint node;
            public float error;

            public Candidate(uint node, float error)
            {
                this.node = node;
                this.error = error;
            }
        }

        /// <summary>
        /// Decoded data of one node; decodeNode fills either vertexbuffer or the vbo arrays,
        /// depending on mesh.interleaved.
        /// </summary>
        public class NexusNode
        {
            public bool hasTexture;
            public bool hasColors;
            public Texture2D texture;
            public Texture2D textureSpecular;
            public int num_vertices;
            /// <summary>
            /// Counts copied from the mesh tables nvertices and nfaces.
            /// </summary>
            public int num_faces;
            // interleaved vertices followed by the 16-bit indices (interleaved meshes only)
            public byte[] vertexbuffer;
            public float[] vbo_postions;
            public float[] vbo_normals;
            public float[] vbo_tangents;
            /// <summary>
            /// Texture coordinates quantised to 0..65535. Only one of vbo_uvs and vbo_floatuvs is
            /// filled, chosen by useFloatUVs.
            /// </summary>
            public ushort[] vbo_uvs;
            public float[] vbo_floatuvs;
            public byte[] vbo_colors;
            public ushort[] ibo_indices;
            public Bounds bounds;
            /// <summary>
            /// These byte sizes feed totalSizeBytes and so the budget accounting;
            /// cpuGeometrySizeBytes covers the arrays kept above.
            /// </summary>
            public ulong cpuGeometrySizeBytes;
            public ulong gpuGeometrySizeBytes;
            public ulong gpuTextureSizeBytes;

            public ulong totalSizeBytes()
            {
                return cpuGeometrySizeBytes + gpuGeometrySizeBytes + gpuTextureSizeBytes;
            }

            // Drops the CPU copies once the mesh holds the data.
            public void freeCPU(int debugVerbose = 0)
            {
                if (debugVerbose == 1) Debug.Log("NexusNode.freeCPU " + cpuGeometrySizeBytes + " bytes");
                vertexbuffer = null;
                vbo_postions = null;
                vbo_normals = null;
                vbo_tangents = null;
                vbo_uvs = null;
                vbo_floatuvs = null;
                vbo_colors = null;
                ibo_indices = null;
                cpuGeometrySizeBytes = 0;
            }

            // Releases the textures; the geometry on the GPU goes with the patch mesh.
            public void freeGPU(bool asyncUpload = false, int debugVerbose = 0)
            {
                if (debugVerbose == 1) Debug.Log("NexusNode.freeGPU " + (gpuGeometrySizeBytes + gpuTextureSizeBytes) + " bytes");
                // Unity textures are native objects, and the garbage collector alone does not
                // release them.
                if (texture != null) UnityEngine.Object.Destroy(texture);
                if (textureSpecular != null) UnityEngine.Object.Destroy(textureSpecular);
                texture = null;
                textureSpecular = null;
                // Zeroing the sizes keeps totalSizeBytes at 0 once both free methods have run.
                gpuGeometrySizeBytes = 0;
                gpuTextureSizeBytes = 0;
            }
        }

        /// <summary>
        /// Only the value 1 matters here: decodeTexture creates textures without mipmaps when it is
        /// 1 and with them otherwise.
        /// </summary>
        public int mipMapCount = 0;
        public bool onlyShadow = false;
        public int debugVerbose = 0;
        /// <summary>
        /// Fraction of the budget that updateCacheFromTraverser frees down to before requesting;
        /// NaN, or any value of 1 or more, turns this step off.
        /// </summary>
        public float forceFreeCachePercentage = 0.8f;
        public int asyncUploadSliceSizeKBs;
        public bool asyncUpload;
        public float asyncUploadAutoCalibrateIntervalSec;
        public bool asyncUploadAutoCalibrate;
        public bool isMasterCache;
        public RalbeTorNexusObject nexusObject;
        public bool calculateTangents;
        public bool useFloatUVs;
        // while navigating no new nodes are requested
        public bool isNavigating;

        /// <summary>
        /// Downloads in flight. requestNode raises it, and loadNode lowers it once all of a node's
        /// fetches end, whether or not they succeeded.
        /// </summary>
        public int pending = 0;
        /// <summary>
        /// Sum of totalSizeBytes over nodesInMemory, refreshed after each load, each request pass
        /// and each clean-up.
        /// </summary>
        public ulong totalBytesUsed = 0;
        /// <summary>
        /// Adds up the size of every node freed by cleanUpNodesToDelete; nothing in this class
        /// lowers it.
        /// </summary>
        public ulong pendingDeletedSize = 0;
        /// <summary>
        /// Indexed by node id. A slot is null until its node has loaded, and again after clean-up.
        /// </summary>
        public NexusNode[] nodes;
        /// <summary>
        /// Nodes chosen for eviction but still in memory; freeDownTo and hasChildInCache treat them
        /// as gone already.
        /// </summary>
        public List<uint> nodesToDelete = new List<uint>();
        public HashSet<uint> nodesInMemory = new HashSet<uint>();
        /// <summary>
        /// Filled from outside before each update and cleared by it, whether or not each entry was
        /// requested.
        /// </summary>
        public List<Candidate> candidates = new List<Candidate>();

        RalbeTorNexusMesh mesh;
        /// <summary>
        /// Initialize keeps this at 1 or more.
        /// </summary>
        int maxPending = 1;
        /// <summary>
        /// fetchRange appends file names straight to this string, so a directory needs its trailing
        /// separator. An empty string turns the disk cache off.
        /// </summary>
        string diskCachePath = "";
        string diskCachePathSpecular = "";
        /// <summary>
        /// Error of the most recent request, returned by the update methods even when a pass
        /// requests nothing.
        /// </summary>
        float lastRequestedError = 0;

        public void Initialize(RalbeTorNexusMesh m, int maxPending, string dcp, string dcpSpecular)
        {
            mesh = m;
            this.maxPending = Math.Max(1, maxPending);
            diskCachePath = dcp ?? "";
            diskCachePathSpecular = dcpSpecular ?? "";
            if (diskCachePath != "") Directory.CreateDirectory(diskCachePath);
            if (diskCachePathSpecular != "") Directory.CreateDirectory(diskCachePathSpecular);
            // One slot per node of the mesh, so mesh must already hold its nodesCount.
            nodes = new NexusNode[mesh.nodesCount];
        }

        public NexusNode getNode(uint n)
        {
            return nodes[n];
        }

        public ulong CalcMemoryUsageHashSet()
        {
            ulong sum = 0;
            foreach (uint n in nodesInMemory)
                if (nodes[n] != null) sum += nodes[n].totalSizeBytes();
            return sum;
        }

        // Cache update for an object that keeps its own budget.
        public float updateCache(ulong maxCacheSizeBytes, bool asyncUpload)
        {
            // Measures usage from this cache alone, not from other objects.
            totalBytesUsed = CalcMemoryUsageHashSet();
            ulong used = totalBytesUsed;
            return updateCacheFromTraverser(maxCacheSizeBytes, ref used, asyncUpload);
        }

        /// <summary>
        /// Frees unneeded nodes above forceFreeCachePercentage of the budget, then requests the
        /// candidates with the largest error first while fewer than maxPending downloads run,
        /// evicting unselected nodes when a candidate does not fit. usedBytes is the memory in use
        /// counted against maxCacheSizeBytes (shared by all objects of a traverser); it is updated
        /// for evictions and for the estimated size of each request. Returns the error of the
        /// last requested node.
        /// </summary>
        public float updateCacheFromTraverser(ulong maxCacheSizeBytes, ref ulong usedBytes, bool asyncUpload)
        {
            if (!float.IsNaN(forceFreeCachePercentage) && forceFreeCachePercentage < 1.0f)
            {
                // With a budget of 1000 MB and 0.8, keep is 800 MB, so 900 MB in use marks nodes
                // until at most 800 MB remain counted.
                ulong keep = (ulong)(forceFreeCachePercentage * maxCacheSizeBytes);
                if (usedBytes > keep) freeDownTo(keep, ref usedBytes);
            }

            if (isNavigating)
            {
                // Candidates are dropped unrequested, so the traverser must offer them again once
                // navigation stops.
                candidates.Clear();
                return lastRequestedError;
            }

            // Largest error first, so the limited download slots go to the largest errors.
            candidates.Sort((a, b) => b.error.CompareTo(a.error));
            foreach (Candidate c in candidates)
            {
                if (pending >= maxPending) break;
                // Ids at or above sink are skipped, as are nodes already pending or loaded.
                if (c.node >= mesh.sink || mesh.status[c.node] != (byte)RalbeTorNexusMesh.NodeStatus.EMPTY) continue;

                ulong need = (ulong)mesh.nsize[c.node];
                // A node larger than the whole budget is never requested.
                if (need > maxCacheSizeBytes) continue;
                // need is at most the budget here, so the subtraction cannot wrap. With a budget
                // of 100, 90 in use and need 20, freeDownTo must bring the count to 80. If it
                // cannot, the candidate is skipped, though nodes marked along the way stay marked.
                if (usedBytes + need > maxCacheSizeBytes && !freeDownTo(maxCacheSizeBytes - need, ref usedBytes)) continue;

                requestNode(c, asyncUpload);
                // Adds the mesh's size estimate now, because the node enters nodesInMemory only
                // when its download finishes.
                usedBytes += need;
            }
            candidates.Clear();
            // Recomputed from the nodes actually in memory, so it can differ from usedBytes, which
            // already leaves out marked nodes and includes the pending estimates.
            totalBytesUsed = CalcMemoryUsageHashSet();
            return lastRequestedError;
        }

        // Marks unselected nodes without loaded children for deletion, finest first, until
        // usedBytes <= target. Returns whether the target was reached.
        bool freeDownTo(ulong target, ref ulong usedBytes)
        {
            while (usedBytes > target)
            {
                // Each round scans every node in memory and picks one victim with the lowest
                // nerrors value.
                int victim = -1;
                foreach (uint n in nodesInMemory)
                {
                    if (nodesToDelete.Contains(n)) continue;
                    // A null selected array leaves every node eligible as far as selection goes.
                    if (mesh.selected != null && mesh.selected[n] != 0) continue;
                    // Once all loaded children of a node are marked, the node itself becomes
                    // eligible, so eviction works upward through the tree.
                    if (hasChildInCache(n)) continue;
                    if (victim == -1 || mesh.nerrors[n] < mesh.nerrors[victim]) victim = (int)n;
                }
                // No eligible node is left; usedBytes keeps the reductions made so far.
                if (victim == -1) return false;

                // The size counts as 0 if the slot is empty, and the subtraction stops at 0
                // instead of wrapping.
                ulong size = nodes[victim] != null ? nodes[victim].totalSizeBytes() : 0;
                nodesToDelete.Add((uint)victim);
                usedBytes = usedBytes > size ? usedBytes - size : 0;
            }
            return true;
        }

        bool hasChildInCache(uint n)
        {
            // The patches of node n are triples in mesh.patches, from nfirstpatch[n] up to
            // nfirstpatch[n + 1]. Element 0 is the child node, and element 2 is the texture that
            // textureOf reads.
            for (uint p = mesh.nfirstpatch[n]; p < mesh.nfirstpatch[n + 1]; p++)
            {
                uint child = mesh.patches[p * 3];
                if (child == mesh.sink) continue;
                // Pending children count too, so a node whose child is still downloading is not
                // evicted.
                if (mesh.status[child] != (byte)RalbeTorNexusMesh.NodeStatus.EMPTY && !nodesToDelete.Contains(child)) return true;
            }
            return false;
        }

        // Frees the nodes marked for deletion (their patch objects are gone already).
        public void cleanUpNodesToDelete()
        {
            foreach (uint n in nodesToDelete)
            {
                NexusNode node = nodes[n];
                if (node != null)
                {
                    pendingDeletedSize += node.totalSizeBytes();
                    node.freeCPU(debugVerbose);
                    node.freeGPU(asyncUpload, debugVerbose);
                    nodes[n] = null;
                }
                nodesInMemory.Remove(n);
                // Status returns to EMPTY even for empty slots, so each marked node can be
                // requested again.
                mesh.status[n] = (byte)RalbeTorNexusMesh.NodeStatus.EMPTY;
            }
            nodesToDelete.Clear();
            totalBytesUsed = CalcMemoryUsageHashSet();
        }

        public void requestNode(Candidate c, bool asyncUpload)
        {
            uint n = c.node;
            // requestNode is public, so it repeats the checks of the update pass; a second request
            // for a pending or loaded node does nothing.
            if (n >= mesh.sink || mesh.status[n] != (byte)RalbeTorNexusMesh.NodeStatus.EMPTY)
                return;

            // Setting PENDING before the coroutine starts keeps later passes from requesting the
            // same node twice.
            mesh.status[n] = (byte)RalbeTorNexusMesh.NodeStatus.PENDING;
            pending++;
            lastRequestedError = c.error;
            if (debugVerbose == 1) Debug.Log("RalbeTorNexusCache: request node " + n + " error " + c.error);
            // The coroutine runs on this component, so it stops if the GameObject is deactivated
            // or the component destroyed.
            StartCoroutine(loadNode(n));
        }

        IEnumerator loadNode(uint n)
        {
            byte[] geometry = null;
            byte[] image = null;
            byte[] imageSpecular = null;
            // Geometry is the range from noffsets[n] up to noffsets[n + 1], with the end excluded.
            // The lambda leaves geometry null if the fetch fails.
            yield return fetchRange(mesh.url, mesh.noffsets[n], mesh.noffsets[n + 1], diskCachePath, ".node", d => geometry = d);

            int tex = textureOf(n);
            if (geometry != null && tex >= 0)
            {
                yield return fetchRange(mesh.url, mesh.textures[tex], mesh.textures[tex + 1], diskCachePath, ".tex", d => image = d);
                // The specular image uses the same texture index in its own table and URL, and is
                // fetched only when both are set.
                if (mesh.urlSpecular != "" && mesh.texturesSpecular != null)
                    yield return fetchRange(mesh.urlSpecular, mesh.texturesSpecular[tex], mesh.texturesSpecular[tex + 1], diskCachePathSpecular, ".tex", d => imageSpecular = d);
            }
            pending--;

            NexusNode node = null;
            // A textured node needs both geometry and image. A missing specular image only leaves
            // textureSpecular unset.
            if (geometry != null && (tex < 0 || image != null))
            {
                try
                {
                    node = decodeNode(n, geometry);
                    if (image != null)
                    {
                        node.texture = decodeTexture(image);
                        node.hasTexture = true;
                        node.gpuTextureSizeBytes = textureSize(node.texture);
                    }
                    if (imageSpecular != null)
                    {
                        node.textureSpecular = decodeTexture(imageSpecular);
                        node.gpuTextureSizeBytes += textureSize(node.textureSpecular);
                    }
                }
                catch (InvalidDataException e)
                {
                    Debug.LogError("RalbeTorNexusCache: node " + n + " of " + mesh.url + ": " + e.Message);
                    node = null;
                }
            }

            if (node == null)
            {
                // A failed node returns to EMPTY, so a later pass can request it again.
                mesh.status[n] = (byte)RalbeTorNexusMesh.NodeStatus.EMPTY;
                yield break;
            }

            nodes[n] = node;
            nodesInMemory.Add(n);
            mesh.status[n] = (byte)RalbeTorNexusMesh.NodeStatus.LOADED;
            totalBytesUsed = CalcMemoryUsageHashSet();
        }

        // Texture of the node (from its first patch), or -1 when it draws none.
        int textureOf(uint n)
        {
            // No texture is used when only shadows are drawn, when the mesh has no textures, or
            // when its vertices carry no texture coordinates.
            if (onlyShadow || mesh.texturesCount == 0 || mesh.vertex.texCoord == null) return -1;
            // A node without patches has no texture.
            if (mesh.nfirstpatch[n] >= mesh.nfirstpatch[n + 1]) return -1;
            uint t = mesh.patches[mesh.nfirstpatch[n] * 3 + 2];
            // Texture t spans textures[t] to textures[t + 1], so t + 1 must be a valid entry; with
            // texturesCount 5, indices 0 to 3 qualify.
            return t + 1 < mesh.texturesCount ? (int)t : -1;
        }

        IEnumerator fetchRange(string url, long start, long end, string cacheDir, string extension, Action<byte[]> done)
        {
            // Files are named by byte range and extension, with no URL in the name. Geometry and
            // colour textures share diskCachePath and differ by extension, while specular ranges
            // go to their own directory.
            string onDisk = cacheDir + start + "_" + end + extension;
            if (cacheDir != "" && File.Exists(onDisk))
            {
                done(File.ReadAllBytes(onDisk));
                yield break;
            }

            using (UnityWebRequest uwr = UnityWebRequest.Get(url))
            {
                // HTTP Range ends are inclusive, so start 100 and end 200 ask for bytes 100-199,
                // which is 100 bytes.
                uwr.SetRequestHeader("Range", "bytes=" + start + "-" + (end - 1));
                mesh.Authenticate(uwr);
                yield return uwr.SendWebRequest();
                if (uwr.result != UnityWebRequest.Result.Success)
                {
                    // On failure done is never called, which leaves the caller's variable null.
                    Debug.LogError("RalbeTorNexusCache: " + url + " " + uwr.error);
                    yield break;
                }
                byte[] data = uwr.downloadHandler.data;
                // Anything but exactly the requested range is rejected, for example the whole file
                // from a server that ignores Range.
                if (data == null || data.Length != end - start)
                {
                    Debug.LogError("RalbeTorNexusCache: " + url + " returned " + (data == null ? 0 : data.Length) + " bytes for range " + start + "-" + (end - 1));
                    yield break;
                }
                // Only complete, checked ranges reach the disk, which is why cache hits are read
                // without a length check.
                if (cacheDir != "")
                    File.WriteAllBytes(onDisk, data);
                done(data);
            }
        }

        NexusNode decodeNode(uint n, byte[] data)
        {
            int nv = (int)mesh.nvertices[n];
            int nf = (int)mesh.nfaces[n];
            bool hasUV = mesh.vertex.texCoord != null;
            bool hasNormals = mesh.vertex.normal != null;
            bool hasColors = mesh.vertex.color != null;

            // Each vertex takes 12 bytes for position, plus 8 for uv, 6 for normals and 4 for
            // colours, and each face takes 6. For example, 100 vertices with uv and normals and 50
            // faces need 100 * 26 + 50 * 6 = 2900 bytes; any bytes beyond that are ignored.
            long needed = (long)nv * (12 + (hasUV ? 8 : 0) + (hasNormals ? 6 : 0) + (hasColors ? 4 : 0)) + (long)nf * 6;
            if (data.Length < needed)
                throw new InvalidDataException("node data has " + data.Length + " bytes, needs " + needed);

            BinaryReader r = new BinaryReader(new MemoryStream(data));
            float[] positions = new float[nv * 3];
            for (int i = 0; i < positions.Length; i++) positions[i] = r.ReadSingle();
            float[] uvs = null;
            if (hasUV)
            {
                uvs = new float[nv * 2];
                for (int i = 0; i < uvs.Length; i++) uvs[i] = r.ReadSingle();
            }
            float[] normals = null;
            if (hasNormals)
            {
                normals = new float[nv * 3];
                // Dividing by 32767 maps -32768 to just below -1, which the Max clamps back to -1.
                for (int i = 0; i < normals.Length; i++) normals[i] = Mathf.Max(r.ReadInt16() / 32767.0f, -1.0f);
            }
            byte[] colors = hasColors ? r.ReadBytes(nv * 4) : null;
            ushort[] indices = new ushort[nf * 3];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = r.ReadUInt16();
                // A single index outside the node's vertices rejects the whole node.
                if (indices[i] >= nv)
                    throw new InvalidDataException("index " + indices[i] + " out of " + nv + " vertices");
            }

            NexusNode node = new NexusNode();
            node.num_vertices = nv;
            node.num_faces = nf;
            node.hasColors = hasColors;
            node.bounds = boundsOf(positions);
            // Tangents need both uv and normals, and are computed only when calculateTangents is
            // set.
            float[] tangents = (calculateTangents && hasUV && hasNormals) ? computeTangents(positions, normals, uvs, indices) : null;
            // Without a texture, interleaved nodes carry colours in place of tangents and uv.
            bool texturePath = textureOf(n) >= 0;

            if (mesh.interleaved)
            {
                // Each interleaved vertex takes 12 bytes of position and 12 of normal if present.
                // After that come 16 bytes of tangent and 8 of uv on the texture path, or 4 of
                // colour otherwise. onlyShadow does not trim this layout.
                node.vertexbuffer = interleave(nv, positions, normals, texturePath ? tangents : null, texturePath ? uvs : null, texturePath ? null : colors, indices);
                node.cpuGeometrySizeBytes = (ulong)node.vertexbuffer.Length;
                return node;
            }

            node.vbo_postions = positions;
            // onlyShadow keeps just positions and indices.
            node.vbo_normals = onlyShadow ? null : normals;
            node.vbo_tangents = onlyShadow ? null : tangents;
            node.vbo_colors = onlyShadow ? null : colors;
            if (!onlyShadow && uvs != null)
            {
                if (useFloatUVs)
                    node.vbo_floatuvs = uvs;
                else
                {
                    node.vbo_uvs = new ushort[uvs.Length];
                    // Values are clamped to 0..1 first; 0.25 becomes 16383.75, which rounds to
                    // 16384.
                    for (int i = 0; i < uvs.Length; i++)
                        node.vbo_uvs[i] = (ushort)Mathf.RoundToInt(Mathf.Clamp01(uvs[i]) * 65535.0f);
                }
            }
            node.ibo_indices = indices;
            // Counts only the arrays this node keeps, so dropped normals or colours add nothing.
            node.cpuGeometrySizeBytes = (ulong)(positions.Length * 4 + indices.Length * 2)
                + (ulong)(node.vbo_normals != null ? node.vbo_normals.Length * 4 : 0)
                + (ulong)(node.vbo_tangents != null ? node.vbo_tangents.Length * 4 : 0)
                + (ulong)(node.vbo_colors != null ? node.vbo_colors.Length : 0)
                + (ulong)(node.vbo_floatuvs != null ? node.vbo_floatuvs.Length * 4 : 0)
                + (ulong)(node.vbo_uvs != null ? node.vbo_uvs.Length * 2 : 0);
            return node;
        }

        static Bounds boundsOf(float[] p)
        {
            // An empty node gets zero-sized bounds at the origin.
            if (p.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = new Vector3(p[0], p[1], p[2]);
            Vector3 max = min;
            for (int i = 3; i < p.Length; i += 3)
            {
                Vector3 v = new Vector3(p[i], p[i + 1], p[i + 2]);
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        // Per-vertex tangents (xyz + handedness w) from the triangle uv gradients.
        static float[] computeTangents(float[] pos, float[] nrm, float[] uv, ushort[] idx)
        {
            int nv = pos.Length / 3;
            Vector3[] tan = new Vector3[nv];
            Vector3[] bit = new Vector3[nv];
            // Each triangle adds its uv-aligned directions to all three of its vertices, so a
            // shared vertex sums the triangles around it.
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                int a = idx[t], b = idx[t + 1], c = idx[t + 2];
                Vector3 pa = new Vector3(pos[a * 3], pos[a * 3 + 1], pos[a * 3 + 2]);
                Vector3 e1 = new Vector3(pos[b * 3], pos[b * 3 + 1], pos[b * 3 + 2]) - pa;
                Vector3 e2 = new Vector3(pos[c * 3], pos[c * 3 + 1], pos[c * 3 + 2]) - pa;
                float du1 = uv[b * 2] - uv[a * 2], dv1 = uv[b * 2 + 1] - uv[a * 2 + 1];
                float du2 = uv[c * 2] - uv[a * 2], dv2 = uv[c * 2 + 1] - uv[a * 2 + 1];
                float det = du1 * dv2 - du2 * dv1;
                // Triangles with degenerate uv are skipped; a vertex touched only by them ends
                // with a zero tangent.
                if (Mathf.Abs(det) < 1e-12f) continue;
                float s = 1.0f / det;
                Vector3 sdir = (e1 * dv2 - e2 * dv1) * s;
                Vector3 tdir = (e2 * du1 - e1 * du2) * s;
                tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
            }
            float[] res = new float[nv * 4];
            for (int v = 0; v < nv; v++)
            {
                Vector3 n = new Vector3(nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]);
                // Removes the part along the normal, so the tangent lies in the surface.
                Vector3 t = (tan[v] - n * Vector3.Dot(n, tan[v])).normalized;
                // w is -1 when the accumulated bitangent points against cross(n, t), and 1
                // otherwise.
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[v]) < 0 ? -1.0f : 1.0f;
                res[v * 4] = t.x; res[v * 4 + 1] = t.y; res[v * 4 + 2] = t.z; res[v * 4 + 3] = w;
            }
            return res;
        }

        // Interleaved layout the patch meshes read: position, normal, then tangent and uv
        // (textured) or color (colored), followed by the 16-bit indices.
        static byte[] interleave(int nv, float[] pos, float[] nrm, float[] tan, float[] uv, byte[] col, ushort[] idx)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            for (int v = 0; v < nv; v++)
            {
                for (int k = 0; k < 3; k++) w.Write(pos[v * 3 + k]);
                if (nrm != null) for (int k = 0; k < 3; k++) w.Write(nrm[v * 3 + k]);
                if (tan != null) for (int k = 0; k < 4; k++) w.Write(tan[v * 4 + k]);
                if (uv != null) for (int k = 0; k < 2; k++) w.Write(uv[v * 2 + k]);
                // Writes four colour bytes starting at offset v * 4.
                if (col != null) w.Write(col, v * 4, 4);
            }
            foreach (ushort i in idx) w.Write(i);
            w.Flush();
            return ms.ToArray();
        }

        Texture2D decodeTexture(byte[] image)
        {
            // LoadImage replaces the 2x2 size with the image's own size. Mipmaps are created
            // unless mipMapCount is 1.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, mipMapCount != 1);
            if (!t.LoadImage(image))
                throw new InvalidDataException("texture image could not be decoded");
            return t;
        }

        static ulong textureSize(Texture2D t)
        {
            // Estimated at 4 bytes per pixel, plus a third more for a mip chain; 1024 x 1024 gives
            // 4194304 bytes, or 5592405 with mipmaps.
            ulong bytes = (ulong)t.width * (ulong)t.height * 4;
            return t.mipmapCount > 1 ? bytes * 4 / 3 : bytes;
        }
    }
}
