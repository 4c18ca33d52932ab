/*
 * Loads the header of a mesh, optional per-node texture sizes, the node index and an optional
 * specular index through a chain of Unity coroutines. Each part is fetched by HTTP byte range or
 * read from a disk cache. Initialize sets the cache paths first, and openU stores URLs and
 * credentials and starts requestHeaderU. That leads to loadHeaderU, then requestTextureResU when
 * urlTextureRes is set, then requestIndexU, and then requestIndexSpecular when urlSpecular is set.
 * The last step to run calls callback(true) and sets isReady, and an HTTP failure calls
 * callback(false) and stops the chain. handleIndexU fills the per-node arrays and the nsize byte
 * estimates that the specular step adds to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.IO;

namespace Galdatec.RalbeTorNexus
{
    public class RalbeTorNexusMesh : RalbeTorNexusHeader
    {
        /// <summary>
        /// Stored offsets count in units of this many bytes, so a stored 3 becomes byte offset 768
        /// in noffsets, textures and texturesSpecular.
        /// </summary>
        public static long padding = 256; // all data are padded to a nth bytes

        /// <summary>
        /// Reset to 0 each time a header loads successfully.
        /// </summary>
        public int reqAttempt;
        public string url;
        public string urlSpecular;
        public string urlTextureRes;
        public bool useMipMap;
        /// <summary>
        /// Sent as the AUTHORIZATION header by Authenticate unless it is empty.
        /// </summary>
        private string authString;
        /// <summary>
        /// Reading and writing the header cache both need this flag in addition to a cache path.
        /// The texture-size and index files need only the path.
        /// </summary>
        public bool cacheHeader;
        private string diskCachePath;
        private bool usingDiskCache;
        private string diskCachePathSpecular;
        private bool usingDiskCacheSpecular;
        public bool hasTangents;
        public bool interleaved;
        public VertexAttributes vertex;
        public FaceAttributes face;
        private bool compressed;
        private bool deepzoom;
        private bool meco;
        private bool corto;
        private string baseurl;
        /// <summary>
        /// Byte offset of the data of each node, already multiplied by padding.
        /// </summary>
        public long[] noffsets;
        public uint[] nvertices;
        public uint[] nfaces;
        public float[] nerrors;
        /// <summary>
        /// Five floats per node, with node i at indices i*5 to i*5+4.
        /// </summary>
        public float[] nspheres;
        /// <summary>
        /// Estimated bytes per node: vertex and face data plus a texture estimate.
        /// handleIndexSpecular later adds specular texture bytes.
        /// </summary>
        public float[] nsize;
        /// <summary>
        /// Node i owns patches from nfirstpatch[i] up to but not including nfirstpatch[i+1].
        /// handleIndexU requires these values to be non-decreasing and at most patchesCount.
        /// </summary>
        public uint[] nfirstpatch;
        /// <summary>
        /// Index of the last node, which the size loops in handleIndexU leave out.
        /// </summary>
        public uint sink;
        /// <summary>
        /// Three values per patch. The first is compared with node indices when counting roots, and
        /// the third is used as a texture index.
        /// </summary>
        public uint[] patches;
        public uint nroots;
        public long[] textures;
        public long[] texturesSpecular;
        public uint[] texref;
        public int vsize;
        public int fsize;
        /// <summary>
        /// One NodeStatus byte per node. A new array is all zero, so every node starts as EMPTY.
        /// </summary>
        public byte[] status;
        public float[] errors;
        public byte[] selected;
        public byte[] lastSelected;
        public bool isReady;
        public TextureRes[] ntextureres;
        /// <summary>
        /// Per-node texture dimensions read from urlTextureRes. When present, they replace the
        /// offset-span texture estimate in handleIndexU.
        /// </summary>
        public struct TextureRes
        {
            public UInt16 width; // uint16
            public UInt16 height; // uint16
        }

        // Download state of a node, kept as a byte in status[].
        public enum NodeStatus : byte
        {
            EMPTY = 0,
            PENDING = 1,
            LOADED = 2
        }

        // The same states under their byte names, for comparing with status[] directly.
        public static class RalbeTorNexusNodeStatus
        {
            public const byte NNS_EMPTY = (byte)NodeStatus.EMPTY;
        }

        /// <summary>
        /// Must run before openU, because the cache flags set here decide whether later steps read
        /// and write disk files. An empty path turns caching off, and a non-empty one is created if
        /// missing. File names are appended to the path with no separator, so a directory path
        /// needs its trailing slash.
        /// </summary>
        public void Initialize(string dcp, string dcpSpecular)
        {
            diskCachePath = dcp;
            usingDiskCache = diskCachePath != "";
            if (usingDiskCache)
                Directory.CreateDirectory(diskCachePath);

            diskCachePathSpecular = dcpSpecular;
            usingDiskCacheSpecular = diskCachePathSpecular != "";
            if (usingDiskCacheSpecular)
                Directory.CreateDirectory(diskCachePathSpecular);

            isReady = false;
        }

        public void Authenticate(UnityWebRequest uwr)
        {
            if ("" == authString) return;
            uwr.SetRequestHeader("AUTHORIZATION", this.authString);
        }

        /// <summary>
        /// Returns at once. The result arrives through callback when the coroutine chain ends.
        /// </summary>
        public void openU(string url, System.Action<bool> callback, string authString = "", string urlSpecular = "", string urlTextureRes = "", bool useMipMap = false)
        {
            this.url = url;
            this.authString = authString;
            this.urlSpecular = urlSpecular;
            this.urlTextureRes = urlTextureRes;
            this.useMipMap = useMipMap;
            StartCoroutine(this.requestHeaderU(callback));  
        }

        IEnumerator requestIndexSpecular(System.Action<bool> callback)
        {
            long start = (long)(88);
            // The index begins right after the 88-byte header and spans 44 bytes per node, 12 per
            // patch and 68 per texture, the same as indexSizeByte. With 10 nodes, 20 patches and
            // 10 textures it ends at 88 + 440 + 240 + 680 = 1448.
            long end = (long)(88 + this.nodesCount * 44 + this.patchesCount * 12 + this.texturesCount * 68);

            // The cache file name encodes the byte range, for example 88_1448.index.
            string nodeOnDisk = diskCachePathSpecular + start + "_" + end + ".index";
            if (usingDiskCacheSpecular && File.Exists(nodeOnDisk))
            {
                handleIndexSpecular(File.ReadAllBytes(nodeOnDisk), "", callback);
            }
            else
            {
                using (UnityWebRequest uwr = UnityWebRequest.Get(urlSpecular))
                {
                    // An HTTP Range end is inclusive, so the request covers the byte at end as
                    // well, and the parsers read only what they need.
                    uwr.SetRequestHeader("Range", "bytes=" + start + "-" + end);
                    this.Authenticate(uwr);
                    yield return uwr.SendWebRequest();
                    if (uwr.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError(uwr.error);
                        callback(false);
                    }
                    else
                        handleIndexSpecular(uwr.downloadHandler.data, (usingDiskCacheSpecular) ? nodeOnDisk : "", callback);
                }
            }
        }

        /// <summary>
        /// Runs only after handleIndexU, because it adds to the nsize values that handleIndexU
        /// filled. The node and patch records are read and discarded only to reach the texture
        /// table, which sits at the same position as in the main index.
        /// </summary>
        void handleIndexSpecular(byte[] data, string saveToDisk, System.Action<bool> callback) {
            if ("" != saveToDisk) File.WriteAllBytes(saveToDisk, data);

            requireData(data.Length >= indexSizeByte());
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            uint nodesCount = this.nodesCount;
            for (uint node = 0; node < nodesCount; node++) {
                r.ReadUInt32(); // offset
                r.ReadUInt16(); // numVertices
                r.ReadUInt16(); // numFaces
                r.ReadSingle(); //error;
                r.ReadBytes(8); // -- 17 bytes --
                for (int c = 0; c < 5; c++)
                {
                    r.ReadSingle(); // cone
                } // 37 bytes

                r.ReadUInt32(); // first
            }

            for (uint patch = 0; patch < this.patchesCount * 3; patch++)
            {
                r.ReadUInt32(); // first
            }
            // Specular textures are matched to nodes by index below, so the two counts are
            // expected to agree. A mismatch is only logged.
            if (this.texturesCount != this.nodesCount)
            {
                Debug.LogError("RalbeTorNexusMesh: ALARM, texturesCount != nodesCount!");
            }
            this.texturesSpecular = new long[this.texturesCount];
            for (uint node = 0; node < this.texturesCount; node++)
            {
                this.texturesSpecular[node] = RalbeTorNexusMesh.padding * r.ReadUInt32(); // offset
                r.ReadBytes(64);
                if (node > 0)
                {
                    // Ten times the byte gap between neighbouring specular offsets is added to the
                    // previous node. Offsets 256 and 1280 add 10240 to nsize[0]. The last entry
                    // has no following offset, so nothing is added for it.
                    long textureSizeByte = 10 * (this.texturesSpecular[node] - this.texturesSpecular[node - 1]);
                    if (textureSizeByte > 0)
                    {
                        this.nsize[node - 1] = this.nsize[node - 1] + textureSizeByte;
                    } else {
                        Debug.LogError("RalbeTorNexusMesh: ALARM, !(textureSizeByte > 0)");
                    }
                }
            }
            // The callback runs before isReady is set, so inside it isReady is still false.
            callback(true);
            this.isReady = true;
        }
        IEnumerator requestHeaderU(System.Action<bool> callback)
        {
            long start = (long)(0);
            long end = (long)(88);

            string nodeOnDisk = diskCachePath + start + "_" + end + ".header";
            if (this.cacheHeader && usingDiskCache && File.Exists(nodeOnDisk))
            {
                this.loadHeaderU(File.ReadAllBytes(nodeOnDisk), "", callback);
            }
            else
            {
                using (UnityWebRequest uwr = UnityWebRequest.Get(url))
                {
                    uwr.SetRequestHeader("Range", "bytes=" + start + "-" + end);
                    this.Authenticate(uwr);
                    yield return uwr.SendWebRequest();
                    if (uwr.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError(uwr.error);
                        callback(false);
                    }
                    else
                        loadHeaderU(uwr.downloadHandler.data, (cacheHeader && usingDiskCache) ? nodeOnDisk : "", callback);
                }
            }
        }

        /// <summary>
        /// The raw bytes are written to disk before they are parsed.
        /// </summary>
        void loadHeaderU(byte[] data, string saveToDisk, System.Action<bool> callback) {
            if ("" != saveToDisk)
                File.WriteAllBytes(saveToDisk, data);

            // A failed parse ends the chain here with callback(false).
            if (!importHeader(new MemoryStream(data)))
            {
                Debug.LogError("RalbeTorNexusMesh ERROR loading header for " + url);
                callback(false);
                return;
            }
            
            this.reqAttempt = 0;
            this.vertex = this.signature.vertex;
            this.face = this.signature.face;
            // Bit 1 selects one codec and bit 2 the other, and either one marks the data as
            // compressed. For example, flags = 4 sets compressed and corto but not meco.
            this.compressed = (this.signature.flags & ((1 << 1) | (1 << 2))) != 0;
            this.deepzoom = (this.signature.flags & (1 << 3)) != 0;
            this.meco = (this.signature.flags & (1 << 1)) != 0;
            this.corto = (this.signature.flags & (1 << 2)) != 0;
            if (this.deepzoom)
            {
                // Drops the last four characters of url and appends _files/, so .../mesh.abc
                // becomes .../mesh_files/.
                this.baseurl = this.url.Substring(0, this.url.Length - 4) + "_files/";
            }

            // Texture sizes have to arrive before the index, because handleIndexU checks
            // ntextureres to choose its texture estimate.
            if(this.urlTextureRes=="") {
                StartCoroutine(this.requestIndexU(callback));
                return;
            }

            StartCoroutine(this.requestTextureResU(callback));
        }
        IEnumerator requestTextureResU(System.Action<bool> callback){
            long start = (long)(0);
            // The range is sized by texturesCount, while handleTextureResU requires and reads one
            // 4-byte pair per node.
            long end = (long)(this.texturesCount * 4);

            string nodeOnDisk = diskCachePath + start + "_" + end + ".size";
            if (usingDiskCache && File.Exists(nodeOnDisk))
            {
                this.handleTextureResU(File.ReadAllBytes(nodeOnDisk), "");
                StartCoroutine(this.requestIndexU(callback));
            }
            else
            {
                using (UnityWebRequest uwr = UnityWebRequest.Get(urlTextureRes))
                {
                    uwr.SetRequestHeader("Range", "bytes=" + start + "-" + end);
                    this.Authenticate(uwr);
                    yield return uwr.SendWebRequest();
                    if (uwr.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError(uwr.error);
                        callback(false);
                    }
                    else
                    {
                        handleTextureResU(uwr.downloadHandler.data, (usingDiskCache) ? nodeOnDisk : "");
                        StartCoroutine(this.requestIndexU(callback));
                    }
                }
            }
        }

        IEnumerator requestIndexU(System.Action<bool> callback)
        {
            long start = (long)(88);
            long end = (long)(88 + this.nodesCount * 44 + this.patchesCount * 12 + this.texturesCount * 68);

            string nodeOnDisk = diskCachePath + start + "_" + end + ".index";
            if (usingDiskCache && File.Exists(nodeOnDisk))
            {
                this.handleIndexU(File.ReadAllBytes(nodeOnDisk),"");
                // An empty urlSpecular ends the chain here. Otherwise the specular step finishes
                // it.
                if(this.urlSpecular!="") {
                    StartCoroutine(this.requestIndexSpecular(callback));
                } else {
                    callback(true);
                    this.isReady = true;
                }
            }
            else
            {
                using (UnityWebRequest uwr = UnityWebRequest.Get(url))
                {
                    uwr.SetRequestHeader("Range", "bytes=" + start + "-" + end);
                    this.Authenticate(uwr);
                    yield return uwr.SendWebRequest();
                    if (uwr.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError(uwr.error);
                        callback(false);
                    }
                    else
                    {
                        handleIndexU(uwr.downloadHandler.data, (usingDiskCache) ? nodeOnDisk : "");
                        if (this.urlSpecular != "") {
                            StartCoroutine(this.requestIndexSpecular(callback));
                        }
                        else {
                            callback(true);
                            this.isReady = true;
                        }
                    }
                }
            }
        }

        void handleTextureResU(byte[] data, string saveToDisk) {
            if ("" != saveToDisk) File.WriteAllBytes(saveToDisk, data);
            requireData(data.Length >= (long)this.nodesCount * 4);
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            uint nodesCount = this.nodesCount;
            this.ntextureres = new TextureRes[nodesCount];
            for (uint node = 0; node < nodesCount; node++) {
                this.ntextureres[node].width = r.ReadUInt16();
                this.ntextureres[node].height = r.ReadUInt16();
            }
        }
        void handleIndexU(byte[] data, string saveToDisk) {
            if ("" != saveToDisk) File.WriteAllBytes(saveToDisk, data);
            // requireData throws InvalidDataException on an empty node set or a short index.
            // Thrown inside the coroutine, it ends the chain without calling callback.
            requireData(this.nodesCount > 0 && data.Length >= indexSizeByte());
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            uint nodesCount = this.nodesCount;
            this.noffsets = new long[nodesCount];
            this.nvertices = new uint[nodesCount];
            this.nfaces = new uint[nodesCount];
            this.nerrors = new float[nodesCount];
            this.nspheres = new float[nodesCount * 5];
            this.nsize = new float[nodesCount];
            this.nfirstpatch = new uint[nodesCount];

            for (uint node = 0; node < nodesCount; node++) {
                this.noffsets[node] = RalbeTorNexusMesh.padding * r.ReadUInt32(); // offset
                this.nvertices[node] = r.ReadUInt16(); // numVertices
                this.nfaces[node] = r.ReadUInt16(); // numFaces
                this.nerrors[node] = r.ReadSingle(); //error
                r.ReadBytes(8); // -- 17 bytes --
                for (int c = 0; c < 5; c++)
                {
                    this.nspheres[(uint)(node * 5 + c)] = r.ReadSingle(); // cone
                } // 37 bytes
                this.nfirstpatch[node] = r.ReadUInt32(); // first
            }

            // The last node is the sink, so nodesCount must be at least one, which the check above
            // enforces.
            this.sink = nodesCount - 1;

            this.patches = new  uint[this.patchesCount * 3];
            for (uint patch = 0; patch < this.patchesCount * 3; patch++)
            {
                this.patches[patch] = r.ReadUInt32(); // first
            }

            for (uint node = 0; node < nodesCount; node++) {
                // Checked before any loop below uses nfirstpatch as patch bounds.
                requireData(this.nfirstpatch[node] <= this.patchesCount && (node == 0 || this.nfirstpatch[node - 1] <= this.nfirstpatch[node]));
            }

            // Starts at nodesCount and drops to the smallest node index that the first patch field
            // of any earlier node points to, which also shortens the outer loop. If nodes 0 and 1
            // point only to nodes 2 and 5, nroots ends as 2.
            this.nroots = nodesCount;
            for (uint i = 0; i < this.nroots; i++) {
                for (uint j = this.nfirstpatch[i]; j < this.nfirstpatch[i + 1]; j++) {
                    if (this.patches[j * 3] < this.nroots) {
                        this.nroots = this.patches[j * 3];
                    }
                }
            }

            this.textures = new long[this.texturesCount];
            this.texref = new uint[this.texturesCount];
            for (uint texture = 0; texture < this.texturesCount; texture = texture + 1)
            {
                this.textures[texture] = RalbeTorNexusMesh.padding * r.ReadUInt32();
                r.ReadBytes(64);
            }
           
            // For example, non-interleaved data with normals and texture coordinates but no color
            // or tangents gives 12 + 6 + 8 = 26 bytes per vertex.
            if (this.interleaved)
            {
                this.vsize = 12 + (this.vertex.normal != null ? 12 : 0) + (this.vertex.color != null ? 4 : 0) + (this.vertex.texCoord != null ? 8 : 0) + (this.hasTangents ? 16 : 0);
            } else
            {
                this.vsize = 12 + (this.vertex.normal != null ? 6 : 0) + (this.vertex.color != null ? 4 : 0) + (this.vertex.texCoord != null ? 8 : 0) + (this.hasTangents ? 16 : 0);
            }
            this.fsize = 6;
            // One entry per node except the sink.
            long[] texSumBytes = new long[nodesCount - 1];
            uint[] texCount = new uint[nodesCount - 1];
            for (uint node = 0; node < nodesCount - 1; node++) {
                // Without ntextureres, the texture of each patch is sized by the gap from its
                // offset to the next texture's offset. The check keeps t+1 inside textures.
                if (0 < this.texturesCount && this.ntextureres == null) {
                    for (uint p = this.nfirstpatch[node]; p != this.nfirstpatch[node + 1]; p++) {
                        uint t = this.patches[p * 3 + 2];
                        requireData((ulong)t + 1 < this.texturesCount);
                        texSumBytes[node] = texSumBytes[node] + (this.textures[t + 1] - this.textures[t]);
                        texCount[node]++;
                    }
                }

                // For example, 1000 vertices at 26 bytes plus 2000 faces at 6 bytes give 26000 +
                // 12000 = 38000.
                this.nsize[node] = ((float)this.vsize) * this.nvertices[node] + ((float)this.fsize) * this.nfaces[node];
            }
            if (0 < this.texturesCount) {
                for (uint node = 0; node < nodesCount - 1; node++) {
                    if (this.ntextureres == null) {
                        // The average texture span of the patches is scaled by 10, using integer
                        // division on longs. Two patches spanning 1024 and 2048 bytes give 10 *
                        // 3072 / 2 = 15360.
                        this.nsize[node] = this.nsize[node] + 10 * texSumBytes[node] / texCount[node];
                    } //approx 10 bytes per pixel
                    else
                    { // for normal maps, this should generate more accurate results
                        // 4bytes per pixel, assumes support for DXT5
                        this.nsize[node] = this.nsize[node] + this.ntextureres[node].width * this.ntextureres[node].height * 4;
                        // additional 33% needed for mipmapping
                        if (this.useMipMap)
                        {
                            // For the 512 x 512 case, this adds 1048576 * 0.33, truncated to
                            // 346030 bytes.
                            long mipmapsize = (long)(((float)((long)this.ntextureres[node].width * this.ntextureres[node].height * 4)) * 0.33f);
                            this.nsize[node] = this.nsize[node] + ((float)mipmapsize);
                        }
                    }
                }
            }
            // Allocated last, so status and errors are created only after every check above has
            // passed.
            this.status = new byte[nodesCount];
            this.errors = new float[nodesCount];
        }
        public Sphere getBoundingSphere() {
            return sphere;
        }

        /// <summary>
        /// Long multiplication keeps large counts from overflowing uint arithmetic.
        /// </summary>
        private long indexSizeByte() {
            return (long)this.nodesCount * 44 + (long)this.patchesCount * 12 + (long)this.texturesCount * 68;
        }

        /// <summary>
        /// Throws InvalidDataException when condition is false, and callers use it to stop parsing
        /// at the first failed check.
        /// </summary>
        private static void requireData(bool condition) {
            if (!condition) throw new InvalidDataException("RalbeTorNexusMesh: malformed index data");
        }
    }
}
