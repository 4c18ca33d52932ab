/*
 * Loads one GLB asset, from a disk cache file or over HTTP with an optional byte range, and turns
 * it into Unity textures, materials, meshes and GameObjects under this component. Load picks a
 * post-load callback from cfg.flattenHierarchy. RequestGLB then detaches the object, fetches the
 * bytes and may write them to disk. ParseGLB splits the JSON and binary chunks, and Create builds
 * textures, then materials, then meshes, then nodes, because each step indexes the arrays of the
 * one before. A warmup pass only measures triangles and memory into cfg. Cleanup hands resources
 * back to the texture and mesh managers and destroys the nodes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using IxsaRa.AsyncTextures;

namespace IxsaRa.GLoD {

    public class GLBObject : MonoBehaviour {
        /// <summary>
        /// Indexed by glTF image index and read by ParseMaterials through each glTF texture's
        /// source. Entries stay null on the pooled async path, and the array is never allocated in
        /// PVS construction mode or during warmup.
        /// </summary>
        Texture[]     textures      ;     
        /// <summary>
        /// Indexed by glTF material index, so primitive.material selects directly from it. Every
        /// SetUniform and clipping method iterates this array, so they require ParseMaterials to
        /// have run.
        /// </summary>
        public Material[]  materials     ;
        /// <summary>
        /// Flat list with one Unity mesh per indexed primitive, in mesh-then-primitive order; a
        /// slot holds null when CreateMesh rejected that primitive.
        /// </summary>
        Mesh[]      meshes        ;
        /// <summary>
        /// For each glTF mesh, maps the n-th indexed primitive to its slot in meshes. Example: mesh
        /// 0 with primitives [indexed, non-indexed, indexed] and mesh 1 with one indexed primitive
        /// gives table[0] = {0, 1} and table[1] = {2}. Rows stay null for meshes without indexed
        /// primitives.
        /// </summary>
        int[][]     primitiveToMeshTable;
        /// <summary>
        /// Filled by LoadNodes. In hierarchical mode it holds every node GameObject; in flattened
        /// mode it holds one GameObject per primitive. The toggles, OnLoaded and Cleanup all walk
        /// this list.
        /// </summary>
        List<GameObject>    nodes  = new List<GameObject>();

        /// <summary>
        /// Only consulted in Create's verbose logging, to flag used extensions that are not in this
        /// list.
        /// </summary>
        List<string>    supportedExtensions = new List<string>();
        /// <summary>
        /// When non-empty, DownloadGLB sends this verbatim as the AUTHORIZATION request header.
        /// </summary>
        public string       dataAuthString  = "";
        /// <summary>
        /// An empty value disables both reading the cached file and writing downloaded bytes back
        /// to disk.
        /// </summary>
        public string       diskCachePath   = "";
        /// <summary>
        /// When false, ParseMaterials treats every material as single-sided, whatever doubleSided
        /// says in the GLB.
        /// </summary>
        public bool    supportDoubleSided = true;

        // UnityGLB shaders
        string glbShader                = "RalbeTorGLB/PBRStandard";
        /// <summary>
        /// ParseMaterials picks among these names from alphaMode and doubleSided, but only when no
        /// render pipeline asset is set and no override shader is configured.
        /// </summary>
        string glbShaderDoubleSided     = "RalbeTorGLB/PBRStandardDoubleSided";
        string glbShaderAlpha           = "RalbeTorGLB/PBRStandardAlpha";
        string glbShaderAlphaDoubleSided= "RalbeTorGLB/PBRStandardAlphaDoubleSided";
        string glbShaderKHRSpecularGlossiness = "RalbeTorGLB/PBRKHRSpecularGlossiness";
        string glbShaderKHRSpecularGlossinessDoubleSided = "RalbeTorGLB/PBRKHRSpecularGlossinessDoubleSided";
        string glbShaderKHRSpecularGlossinessAlpha = "RalbeTorGLB/PBRKHRSpecularGlossinessAlpha";
        string glbShaderKHRSpecularGlossinessAlphaDoubleSided = "RalbeTorGLB/PBRKHRSpecularGlossinessAlphaDoubleSided";
        /// <summary>
        /// Reached only through the PREMULTIPLY alpha mode, which ParseMaterials assigns itself to
        /// near-grey transmissive materials.
        /// </summary>
        string glbShaderAlphaPreMultiply = "RalbeTorGLB/PBRStandardAlphaPremul";
        string glbShaderAlphaPreMultiplyDoubleSided = "RalbeTorGLB/PBRStandardAlphaPremulDoubleSided";

        // Visualization mode management
        Material       defaultMaterial;
        /// <summary>
        /// Created lazily by SetVisualizationMode and destroyed by Cleanup; one instance is shared
        /// by every renderer of this object. defaultMaterial, declared just above, comes from
        /// SetDefaultShader and must exist before materials or nodes are built.
        /// </summary>
        Material       visualizationModeMaterial;
        /// <summary>
        /// Only built in PVS construction mode, from defaultMaterial's shader, and shared by every
        /// BLEND material of the asset.
        /// </summary>
        Material       defaultTransparentMaterial;

        //For Async texture upload
        public bool asyncTextureUpload = true;

        // Adaptive streaming
        public GLoDConfig cfg = new GLoDConfig();

        /// <summary>
        /// When true, Create only measures footprints into cfg and skips textures and materials,
        /// but it still builds meshes and node objects without renderers' materials.
        /// </summary>
        bool warmup = false;   // Are we create a mesh, or loading the stream from disk data
        
        // Adaptive streaming traversal
        public bool isGlodNode = false;
        /// <summary>
        /// Set by ToggleSoft and cleared by Cleanup.
        /// </summary>
        public bool wantsToBeRendered = false;
        /// <summary>
        /// Set by ToggleGameObject; nothing in this class reads it.
        /// </summary>
        public bool wantsToBeTraversed = true;
        /// <summary>
        /// RequestGLB sets this true at its end even when the download failed; Cleanup resets it.
        /// </summary>
        public bool loaded;
        /// <summary>
        /// Set by Load before the request and cleared at the end of RequestGLB.
        /// </summary>
        public bool loading;

        /// <summary>
        /// Textures and meshes are taken with GetSlot and handed back through Free, Register or the
        /// async variants of these managers. memMngr is told about each slot beforehand through
        /// AddTextureSlot or AddMeshSlot.
        /// </summary>
        public GLBTextureManager texMngr;
        public GLBMeshManager meshMngr;
        public GLoDMemoryManager memMngr;

        // Used for creation node-by-node
        Transform parent;
        /// <summary>
        /// Records each created renderer's glTF material index, with -1 standing for
        /// defaultMaterial, so SetVisualizationMode can restore the original materials. Add throws
        /// on a duplicate key, which cannot happen because every renderer is freshly created.
        /// </summary>
        Dictionary<MeshRenderer, int> meshRendererToMaterialIndex = new Dictionary<MeshRenderer, int>();

        /// <summary>
        /// Set by SetFilenames. It stays empty when the URL extension is unknown or the path
        /// escapes the cache folder, and File.Exists on an empty string is false.
        /// </summary>
        string      fileOnDisk      = "";
      
        /// <summary>
        /// Must be assigned before Create runs, which reads its verbose and pvsConstructionMode
        /// flags and its IsPlatformSingleStereo check.
        /// </summary>
        [HideInInspector]
        public GLoDRuntime streamer;
        /// <summary>
        /// Written into the objectId shader property of every created material, but only for values
        /// other than 0 and 1.
        /// </summary>
        public int     objectId = 0; 
        /// <summary>
        /// When non-empty, applied as the RenderType override tag on every material this class
        /// creates.
        /// </summary>
        public string replacementShaderRenderType = "";

        // Visualization
        int visualizationMode = 0;
        /// <summary>
        /// Seeds GetRandomColor for visualization mode 2, so equal ids give equal colors.
        /// </summary>
        public int nodeId = 0;
        /// <summary>
        /// Tint used by visualization mode 3.
        /// </summary>
        public Color objectColor = Color.white;


        // Async loader using a pool
        public TextureAllocationResult  textureAllocationResult = null;
        /// <summary>
        /// Runs when the component is added, so the shader swap below takes effect before
        /// SetDefaultShader or ParseMaterials read glbShader.
        /// </summary>
        void Awake() {
            // Base GLB extensions
            supportedExtensions.Add("KHR_materials_pbrSpecularGlossiness");
            supportedExtensions.Add("KHR_materials_unlit");
            supportedExtensions.Add("KHR_materials_transmission");

            // When URP is available, select a different default shader
            if ( null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) { 
                // With a render pipeline asset configured, ParseMaterials uses this single shader
                // for all lit materials and sets alpha and culling through properties and keywords
                // instead of picking variants.
                glbShader = "RalbeTorGLoD/Lit";
            }
        }
        
        /// <summary>
        /// Callback for hierarchical loading. SetParent with worldPositionStays false keeps the
        /// identity local transform that RequestGLB set while the object was detached.
        /// </summary>
        void OnLoadedwHierarchy() {
            // When loaded - Set parent
            gameObject.transform.SetParent(parent, false);
            // Negating only the x scale mirrors the whole loaded subtree along the object's local
            // x axis, for example turning (1, 1, 1) into (-1, 1, 1).
            gameObject.transform.localScale = new Vector3(-1 * gameObject.transform.localScale.x, gameObject.transform.localScale.y, gameObject.transform.localScale.z);
        }

        /// <summary>
        /// Callback for flattened loading. It orients the root, bakes that orientation into every
        /// primitive object, then reparents each one under its own identity wrapper before
        /// reattaching the root to its saved parent.
        /// </summary>
        void OnLoaded() {
            // The root is still detached with identity scale from RequestGLB, so lossyScale here
            // is (1, 1, 1) and the next line makes it (1, 1, -1), combined with a 180-degree turn
            // about y.
            gameObject.transform.localEulerAngles = new Vector3(0, -180, 0);
            Vector3 sx = gameObject.transform.lossyScale;
            gameObject.transform.localScale = new Vector3(1 * sx.x, 1 * sx.y, -1 * sx.z);

            // https://github.com/KhronosGroup/glTF-Sample-Viewer/issues/143
            // Flatten the hierarchy, so that the only transform visible is the one of the root node.
            // But then also keep that flatten node because we may need transform later
            int i = 0;
            // Assigning Transform.parent keeps world pose, so the turn and z mirror applied to the
            // root just above are baked into each primitive as it is detached.
            foreach (GameObject node in nodes) {
                node.transform.parent = null;                
            }

                // The root is reset after the nodes are detached, so this no longer moves them.
                gameObject.transform.position   = Vector3.zero;
                gameObject.transform.rotation   = Quaternion.identity;
            gameObject.transform.localScale = Vector3.one;

            // Counter used only to make node names unique. Example: the third node "Wheel" becomes
            // "Wheel_2_mesh" under a wrapper named "Wheel_transform".
            i = 0;
            foreach (GameObject node in nodes) {
                // Cleanup relies on this wrapper and destroys node.transform.parent.gameObject in
                // flattened mode, so every entry of nodes must keep it as its parent.
                GameObject trafo = new GameObject(node.name + "_transform");
                trafo.transform.parent = gameObject.transform;

                // The wrapper sits at identity under an identity root, and the parent setter keeps
                // world pose, so the node keeps the pose baked in above.
                node.transform.parent = trafo.transform;
                node.name = node.name + "_" + Convert.ToString(i++) + "_mesh";

                // The wrapper is new and at the origin, so these resets keep it at identity and
                // leave the node's local transform equal to its baked pose.
                node.transform.parent.transform.localPosition = Vector3.zero;
                node.transform.parent.transform.localEulerAngles = Vector3.zero;
                node.transform.parent.transform.localScale = Vector3.one;

                // Only applied when a layer name is configured; the name is resolved through
                // LayerMask.NameToLayer.
                if ( "" != cfg.layer) 
                    node.layer = LayerMask.NameToLayer(cfg.layer);
            }

            // Reset once more so that SetParent with worldPositionStays false gives the root an
            // identity local transform under its saved parent.
            gameObject.transform.position = Vector3.zero;
            gameObject.transform.rotation = Quaternion.identity;
            gameObject.transform.localScale = Vector3.one;     

            // When loaded - Set parent
            gameObject.transform.SetParent(parent, false);
        }

        /// <summary>
        /// Fetches the GLB (from disk if already present) and stores it through the precache path,
        /// which writes the file without parsing. Cleanup(false) then clears loaded and any
        /// leftover state. No callback is passed, so the object is not reattached to its former
        /// parent.
        /// </summary>
        public async Task Cache() {
            await RequestGLB(null, true);
            Cleanup(false);
        }

        // Check if the glb is on disk
        public bool IsCached() {            
            // Requires SetFilenames to have run; an empty fileOnDisk always reports false.
            return !string.IsNullOrEmpty(diskCachePath) && File.Exists(fileOnDisk);
        }

        /// <summary>
        /// Derives the cache path from the extension of the URL path, compared case-sensitively. A
        /// .glb URL maps to &lt;cache&gt;/&lt;id&gt;.glb, and .glbs or .glod maps to
        /// &lt;cache&gt;/&lt;id&gt;/&lt;fixtureId&gt;.glb, where id is cfg.guuid or, if that is
        /// empty, the URL file name without extension. Example: ".../a/model.glb" with an empty
        /// guuid becomes &lt;cache&gt;/model.glb. Other extensions leave fileOnDisk unchanged. new
        /// Uri throws on a relative URL.
        /// </summary>
        public void SetFilenames() {
            string extension = Path.GetExtension(new Uri(cfg.url).AbsolutePath);
            if (extension == ".glb") {
                string guuid = cfg.guuid == "" ? Path.GetFileNameWithoutExtension(cfg.url) : cfg.guuid;
                fileOnDisk = Path.Combine(diskCachePath, guuid + ".glb");
            } else if (extension == ".glbs" || extension == ".glod") {
                string guuid = cfg.guuid == "" ? Path.GetFileNameWithoutExtension(cfg.url) : cfg.guuid;
                string path = Path.Combine(diskCachePath, guuid);
                fileOnDisk = Path.Combine(path, cfg.fixtureId + ".glb");
            }

            // Only cache files that resolve inside the cache folder
            if (!string.IsNullOrEmpty(diskCachePath) && "" != fileOnDisk && !IsInsideCacheFolder(fileOnDisk)) {
                Debug.LogWarning($"GLBObject.SetFilenames: WARNING - cache file name resolves outside the cache folder, caching disabled for {cfg.url}");
                fileOnDisk = "";
            }
        }

        /// <summary>
        /// Compares full paths ordinally, so the check is case-sensitive. The trailing separator
        /// keeps a sibling such as &lt;base&gt;2/x.glb from matching a base of &lt;base&gt;.
        /// </summary>
        private bool IsInsideCacheFolder(string path) {
            string basePath = Path.GetFullPath(diskCachePath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }

        // Create the mesh
        public async Task Load(bool warmup, TextureAllocationResult textureAllocationResult = null) {
            this.textureAllocationResult = textureAllocationResult;
            loading = true;
        	this.warmup = warmup;
            if ( !cfg.flattenHierarchy) {
                await RequestGLB(OnLoadedwHierarchy, false);
            } else 
                await RequestGLB(OnLoaded, false);
        }

        // Dispose the mesh
        public void Cleanup(bool unload) {
            
            meshRendererToMaterialIndex.Clear();
            Destroy(visualizationModeMaterial);
            visualizationModeMaterial = null;

            // Free the textures
            if (null != textureAllocationResult) {
                TexturePoolingManager.instance.Free(textureAllocationResult);
                textureAllocationResult = null;
            } else if (null != textures) {
                foreach (Texture texture in textures) {
                    if (asyncTextureUpload) { 
                        (texture as RenderTexture)?.Release();
                        texMngr.DeregisterAsync(texture);
                        Destroy(texture);
                    } else 
                        texMngr.Free(texture);
                }
                textures = null;
            }

            // Free the meshes
            if (null != meshes) { 
                foreach (Mesh mesh in meshes) {
                    meshMngr.Free(mesh); // Does not destroy the mesh - just the reference
                }
                meshes = null;
            }

            // Free the nodes
            if (null != nodes) { 
                foreach (GameObject node in nodes) {
                    // In hierarchical mode GetComponentsInChildren includes the node itself and
                    // every descendant, including the primitive objects that are not in nodes.
                    if ( !cfg.flattenHierarchy) {
                        // Destroy node structure
                        Transform[] alltransforms = node.GetComponentsInChildren<Transform>();
                        foreach (Transform childTransform in alltransforms) {
                            Destroy(childTransform.gameObject); //this destroys the object as well
                        }
                    } else 
                        Destroy(node.transform.parent.gameObject);
                    Destroy(node);
                }
                nodes.Clear();
            }

            loaded = false;
            wantsToBeRendered = false;
            // Resources.UnloadUnusedAssets is costly, so callers opt in through unload.
            if (unload)
                Resources.UnloadUnusedAssets();
        }

        #region Loading
        /// <summary>
        /// Saves the parent and detaches the object at identity so the asset is built in a clean
        /// frame; the callback is responsible for reattaching it. Data comes from the cache file
        /// when caching is on and the file exists; otherwise it is downloaded and, if caching is
        /// on, written to fileOnDisk. With precache the bytes are only stored, not parsed.
        /// </summary>
        public async Task RequestGLB(System.Action callback, bool precache) {
            parent = transform.parent;
            transform.parent = null;
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            transform.localScale = Vector3.one;

            // Load from disk
            if (!string.IsNullOrEmpty(diskCachePath) && File.Exists(fileOnDisk)) {
                await HandleGLBData( File.ReadAllBytes(fileOnDisk), "", precache );
                // Load from server
            } else {
                byte[] glbData = null;
                // Apparently the web service does not like 
                if (0 == cfg.size && 0 == cfg.offset) {
                    // With both cfg.size and cfg.offset at zero the whole file is requested
                    // without a Range header.
                    glbData = await DownloadGLB(cfg.url);
                } else {
                    // HTTP byte ranges are inclusive at both ends. Example: offset 1000 and size
                    // 500 request bytes=1000-1499.
                    long range_start = (long)cfg.offset; 
                    long range_end   = (long)(cfg.offset + cfg.size);
                    glbData = await DownloadGLB(cfg.url, range_start, range_end - 1); // Offset needs to be included
                }

                // A failed download returns null and nothing is parsed, yet the callback still
                // runs and loaded still becomes true below.
                if (null != glbData) {
                    // An empty fileOnDisk passes an empty target, which HandleGLBData treats as
                    // "do not save".
                    await HandleGLBData( glbData, !string.IsNullOrEmpty(diskCachePath) ? fileOnDisk : "", precache );
                }
            }

            lock (this) {
                // The callback (OnLoaded or OnLoadedwHierarchy) must run after Create so that the
                // nodes it rearranges already exist.
                callback?.Invoke();
            }

            // The materials are new if they are not in visModSwitcher dictionary. Clear previous mode.
            if (0 < visualizationMode)
                SetVisualizationMode(visualizationMode);

            // Cleared only here, so an exception thrown while parsing leaves loading true.
            loading = false;
            loaded = true;
        }
        
        /// <summary>
        /// Bridges UnityWebRequest's completed event to a Task through a TaskCompletionSource. The
        /// using block keeps the request alive until the awaited result has been taken. Any
        /// non-success result is logged and turned into null rather than an exception. The range
        /// header is added only when both bounds are given.
        /// </summary>
        async Task<byte[]> DownloadGLB(string url, long? start = null, long? end = null) {
            using (UnityWebRequest uwr = UnityWebRequest.Get(url)) {
                if (!string.IsNullOrEmpty(dataAuthString)) {
                    uwr.SetRequestHeader("AUTHORIZATION", dataAuthString);
                }

                if (start != null && end != null) {
                    uwr.SetRequestHeader("Range", $"bytes={start}-{end}");
                }

                // Wait for completion of the uwr
                var tcs = new TaskCompletionSource<byte[]>();
                uwr.SendWebRequest().completed += operation => {
                    if (UnityWebRequest.Result.Success != uwr.result) {
                        Debug.LogError($"GLBObject.RequestGLB: ERROR requesting {url} -> Error Code: {uwr.error}");
                        tcs.SetResult(null);
                    } else {
                        tcs.SetResult(uwr.downloadHandler.data);
                    }
                };
                return await tcs.Task;
            }
        }

        /// <summary>
        /// The raw bytes are written before parsing, so a file can be cached even if parsing later
        /// fails.
        /// </summary>
        async Task HandleGLBData(byte[] glbData, string saveToDisk, bool precache) {            
            if ("" != saveToDisk) {
                File.WriteAllBytes(saveToDisk, glbData);
            }

            if (!precache)
                await ParseGLB(glbData);
        }

        /// <summary>
        /// A GLB file is a 12-byte header (magic, version, total length) followed by
        /// length-prefixed chunks, JSON first and then binary. The header values are read only to
        /// advance the reader. Either unexpected chunk type logs and returns without building
        /// anything.
        /// </summary>
        async Task ParseGLB(byte[] data) {
            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream)) {
                // Read GLB header
                byte[] glTFMagic = reader.ReadBytes(4);
                uint version = reader.ReadUInt32();
                uint length = reader.ReadUInt32();

                // Read JSON chunk
                uint chunkLength = reader.ReadUInt32();
                uint chunkType = reader.ReadUInt32();
                // Checks for the GLB chunk type of the JSON chunk.
                if (0x4E4F534A != chunkType) {
                    Debug.LogError($"GLBObject.ParseGLB: JSON chunk type is unexpected");
                    return;
                }
                // The glTF format pads the JSON chunk to a 4-byte boundary, and its length
                // includes the padding, so the next read lands on the binary chunk header.
                byte[] jsonData = reader.ReadBytes((int)chunkLength);
                string jsonString = Encoding.ASCII.GetString(jsonData);
                GLBData glbData = JsonConvert.DeserializeObject<GLBData>(jsonString);

                // Read BIN chunk
                uint binchunkLength = reader.ReadUInt32();
                uint binchunkType = reader.ReadUInt32();
                if (0x004E4942 != binchunkType) {
                    Debug.LogError($"GLBObject.ParseGLB: ERROR - The binChunkType is unexpected");
                    return; // 0x004E4942 = BIN\0
                }
                // All bufferView offsets in the JSON are taken relative to this one array, so only
                // the embedded binary buffer is used.
                byte[] binData = reader.ReadBytes((int)binchunkLength);

                await Create(glbData, binData);
            }
        }

        /// <summary>
        /// Build order matters: textures come before materials, which read textures[]; meshes come
        /// before nodes, which read meshes and primitiveToMeshTable; materials come before nodes,
        /// which assign them to renderers.
        /// </summary>
        async Task Create(GLBData glbData, byte[] binaryData) {
                
            if(streamer.verbose) {
                // Every required extension is reported, supported or not, while used extensions
                // are reported only when they are absent from supportedExtensions.
                foreach (string extension in glbData.extensionsRequired) {
                    Debug.LogWarning($"GLBObject.Create: WARNING - " + gameObject.name + " requires the following extension: " + extension);
                }

                foreach (string extension in glbData.extensionsUsed) {
                    if (!supportedExtensions.Contains(extension)) {
                        Debug.LogWarning($"GLBObject.Create: WARNING - " + gameObject.name + " uses the following unsupported extension: " + extension);
                    }
                }
            }

            // Create the textures, materials, meshes and nodes
            if (warmup) {
                // The counters are reset so that repeated warmups do not accumulate; CreateMesh
                // adds to meshMemoryFootprint and the mesh loop adds triangles.
                cfg.triangleCount = 0;
                cfg.textureMemoryFootprint = 0;
                cfg.meshMemoryFootprint = 0;
                if (null != glbData.images) {
                    for (int i = 0; i < glbData.images.Length; i++) {
                        GLBBufferView bufferView = glbData.bufferViews[glbData.images[i].bufferView];
                        byte[] data = new byte[bufferView.byteLength];
                        System.Array.Copy(binaryData, bufferView.byteOffset, data, 0, bufferView.byteLength);
                        // Only the image header is inspected to get dimensions; no texture is
                        // created during warmup.
                        var imageSize = ImageDimensions.GetImageDimensions(data);
                        // Estimates RGBA8 memory plus about one third for a mip chain. Example:
                        // 1024 x 1024 gives 4,194,304 bytes, plus 1,384,120 from the float
                        // product, for 5,578,424.
                        ulong requestedSize = (ulong)(imageSize.width * imageSize.height * 4);
                        requestedSize += (ulong)((float)requestedSize * 0.33f);
                        cfg.textureMemoryFootprint += requestedSize;
                    }
                }
            } else {
                // PVS construction mode needs no textures because ParseMaterials then assigns only
                // the two shared default materials.
                if (!streamer.pvsConstructionMode && null != glbData.images) {
                    textures = new Texture[glbData.images.Length]; 

                    // Marks every image used as a base color, metallic-roughness, diffuse or
                    // specular-glossiness texture. A marked image reaches the texture creators
                    // with a last argument of false; all others, such as normal, occlusion or
                    // emissive-only images, reach them with true.
                    bool[] skipGammaCorrectionList = new bool[glbData.images.Length];

                    foreach (GLBMaterial material in glbData.materials) {
                        if (null != material.pbrMetallicRoughness) {
                            // An index of -1 counts as "no texture", matching the checks in
                            // ParseMaterials.
                            if (null != material.pbrMetallicRoughness.baseColorTexture && -1 != material.pbrMetallicRoughness.baseColorTexture.index) {
                                GLBTexture texture = glbData.textures[material.pbrMetallicRoughness.baseColorTexture.index];
                                skipGammaCorrectionList[texture.source] = true;
                            }

                            if (null != material.pbrMetallicRoughness.metallicRoughnessTexture && -1 != material.pbrMetallicRoughness.metallicRoughnessTexture.index) {
                                GLBTexture texture = glbData.textures[material.pbrMetallicRoughness.metallicRoughnessTexture.index];
                                skipGammaCorrectionList[texture.source] = true;
                            }
                        }

                        if (null != material.extensions && null != material.extensions.KHR_materials_pbrSpecularGlossiness) {
                            if (null != material.extensions.KHR_materials_pbrSpecularGlossiness.diffuseTexture && -1 != material.extensions.KHR_materials_pbrSpecularGlossiness.diffuseTexture.index) {
                                GLBTexture texture = glbData.textures[material.extensions.KHR_materials_pbrSpecularGlossiness.diffuseTexture.index];
                                skipGammaCorrectionList[texture.source] = true;
                            }
                            if (null != material.extensions.KHR_materials_pbrSpecularGlossiness.specularGlossinessTexture && -1 != material.extensions.KHR_materials_pbrSpecularGlossiness.specularGlossinessTexture.index) {
                                GLBTexture texture = glbData.textures[material.extensions.KHR_materials_pbrSpecularGlossiness.specularGlossinessTexture.index];
                                skipGammaCorrectionList[texture.source] = true;
                            }
                        }
                    }

                    for (int i = 0; i < glbData.images.Length; i++) {
                        GLBImage image = glbData.images[i];
                        GLBBufferView bufferView = glbData.bufferViews[image.bufferView];
                        // On the pooled path every image is loaded into the single tile and page
                        // of textureAllocationResult and textures[i] stays null; materials then
                        // bind the pool handle instead.
                        if (asyncTextureUpload) {
                            if(null == textureAllocationResult)
                                textures[i] = await CreateTextureAsync(binaryData, bufferView.byteOffset, bufferView.byteLength, !skipGammaCorrectionList[i]);
                            else 
                                await CreateTextureAsyncPooled(binaryData, bufferView.byteOffset, bufferView.byteLength, !skipGammaCorrectionList[i]);
                        }
                        else
                            textures[i] = CreateTexture(binaryData, bufferView.byteOffset, bufferView.byteLength, !skipGammaCorrectionList[i]);
                    }
                }

                // Create the materials
                if (null != glbData.materials) {
                    // Runs after the texture loop has finished, since ParseMaterials reads
                    // textures[] by image index.
                    ParseMaterials(glbData);
                }
            }

            // Create the meshes
            if (null != glbData.meshes) {
                int meshCount = 0;

                // Create table to keep track mapping from GLB mesh and primitives to Unity GameObject and Mesh
                primitiveToMeshTable = new int[glbData.meshes.Length][];
                for (int i = 0; i < glbData.meshes.Length; i++) {
                    GLBMesh glbMesh = glbData.meshes[i];

                    // Count the actual primitives that belong to the indexed mode
                    int primitiveCount = 0;
                    for (int j = 0; j < glbMesh.primitives.Length; j++) {
                        if(-1 != glbMesh.primitives[j].indices) 
                            primitiveCount++;
                    }

                    if(0 < primitiveCount) {
                        primitiveToMeshTable[i] = new int[primitiveCount];   
                        meshCount+=primitiveCount;
                    }
                }
                // Sized from the count above; a primitive whose CreateMesh returns null still
                // takes its slot as null.
                meshes = new Mesh[meshCount];

                // Create the meshes
                int meshId = 0;
                for (int i = 0; i < glbData.meshes.Length; i++) {
                    GLBMesh glbMesh = glbData.meshes[i];
                    int inner=0;
                    for (int j = 0; j < glbMesh.primitives.Length; j++) {
                        if (-1 == glbMesh.primitives[j].indices) {
                            Debug.LogWarning($"GLBObject.CreateMesh - Non-indexed geometry is not supported.");
                            continue;
                        }

                        // With warmup set, CreateMesh also adds this mesh's byte size to
                        // cfg.meshMemoryFootprint.
                        Mesh mesh = CreateMesh(binaryData, glbData, i, j);
                        primitiveToMeshTable[i][inner++] = meshId;

                        meshes[meshId++] = mesh;
                        if(warmup && null != mesh) {
                            // The triangle count is the index count divided by three. Example: 36
                            // indices give 12 triangles.
                            cfg.triangleCount += (uint)mesh.triangles.Length / 3;
                        }
                    }
                }
            }

            // Create the nodes
            if (null != glbData.nodes) {
                
                // Only the root nodes of the first scene are built; nodes reachable only from
                // other scenes are ignored. Hierarchical mode mirrors glTF nodes as Transforms,
                // while flattened mode accumulates matrices instead.
                for (int i = 0; i < glbData.scenes[0].nodes.Length; i++) {
                    int id = glbData.scenes[0].nodes[i];
                    GLBNode rootNode = glbData.nodes[id];
                    if ( !cfg.flattenHierarchy) {
                        LoadNodes(binaryData, glbData, rootNode, transform);
                    } else 
                        LoadNodes(binaryData, glbData, rootNode, Matrix4x4.identity);
                }
            }

            if (warmup) {
                // Total footprint as the sum of the image estimates and the byte sizes registered
                // by CreateMesh.
                cfg.memoryFootprint = cfg.textureMemoryFootprint + cfg.meshMemoryFootprint;
            }
        }
        #endregion

        #region CreateTextures
        /// <summary>
        /// Synchronous path. A slot is taken from texMngr, filled by LoadImage, which sets size and
        /// format from the encoded image, and registered. When decoding fails the slot is returned
        /// with Free and null is stored for that image.
        /// </summary>
        Texture CreateTexture(byte[] binaryData, int offset, int size, bool skipGammaCorrection) {
            memMngr.AddTextureSlot(skipGammaCorrection);
            Texture tex = texMngr.GetSlot();

            // Validate offset and size
            if (offset < 0 || size <= 0 || offset + size > binaryData.Length) {
                Debug.LogError($"GLBObject.CreateTexture: ERROR - Offset or size is out of range.");
                return null;
            }

            byte[] imageData = new byte[size];
            System.Array.Copy(binaryData, offset, imageData, 0, size);

            // Load the texture from the byte array
            if (!(tex as Texture2D).LoadImage(imageData, true)) {
                Debug.LogError($"GLBObject.CreateTexture: ERROR - Failed to create texture from the provided binary data.");
                texMngr.Free(tex);
                return null;
            }

            // Filtering is set per texture, so it only applies to textures created after
            // cfg.useTrilinearFiltering has been set.
            if (cfg.useTrilinearFiltering)
                tex.filterMode = FilterMode.Trilinear;

            texMngr.Register(tex);
            return tex;
        }

        /// <summary>
        /// Asynchronous path. The image bytes are copied out of the binary chunk and decoded by
        /// AsyncTextureLoader, with interleaving, slice size and auto-calibration taken from cfg.
        /// The result is registered through RegisterAsync, which Cleanup matches with
        /// DeregisterAsync.
        /// </summary>
        async Task<Texture> CreateTextureAsync(byte[] binaryData, int offset, int size, bool skipGammaCorrection) {
            // Validate offset and size
            if (offset < 0 || size <= 0 || offset + size > binaryData.Length) {
                Debug.LogError($"GLBObject.CreateTexture: ERROR - Offset or size is out of range.");
                return null;
            }

            byte[] imageData = new byte[size];
            System.Array.Copy(binaryData, offset, imageData, 0, size);

            Texture tex = await AsyncTextureLoader.Instance.LoadTextureAsync(
                imageData, 
                -1,  // Full chain
                true, 
                !cfg.asyncInterleaved, 
                cfg.asyncSliceSize,
                cfg.asyncAutoCalibrate,
                3f, 
                0,
                skipGammaCorrection
            );

            if (cfg.useTrilinearFiltering)
                tex.filterMode = FilterMode.Trilinear;

            // This is an assignment and not a sum, so memMngr always holds the loader's current
            // total compute buffer size as of the last texture loaded.
            memMngr.asyncTextureLoaderMemoryBytes = (ulong)AsyncTextureLoader.Instance.GetTotalComputeBufferSize();
            texMngr.RegisterAsync(tex);
            return tex;
        }

        /// <summary>
        /// Pooled path. It returns nothing because the image lands in the pool tile described by
        /// textureAllocationResult, using the tile's own width and height.
        /// </summary>
        async Task CreateTextureAsyncPooled(byte[] binaryData, int offset, int size, bool skipGammaCorrection) {
            // Validate offset and size
            if (offset < 0 || size <= 0 || offset + size > binaryData.Length) {
                Debug.LogError($"GLBObject.CreateTexture: ERROR - Offset or size is out of range.");
                return;
            }

            byte[] imageData = new byte[size];
            System.Array.Copy(binaryData, offset, imageData, 0, size);
            
            if(null == textureAllocationResult) {
                Debug.Log(((null == textureAllocationResult)).ToString() + " - " +  (imageData == null).ToString());
            }
            await TexturePoolingManager.instance.Load(imageData, textureAllocationResult.tile, textureAllocationResult.page, textureAllocationResult.tile.width, textureAllocationResult.tile.height);
        }
        #endregion

        #region ParseMaterial
        /// <summary>
        /// Builds one Unity material per glTF material, or in PVS construction mode points every
        /// slot at one of two shared materials. With a render pipeline asset the lit shader is
        /// fixed and alpha, clipping and culling are set through properties; otherwise a shader
        /// variant is chosen per alpha mode and sidedness. cfg.materialConfig overrides are applied
        /// last so they win.
        /// </summary>
        void ParseMaterials(GLBData glbData) {
            materials = new Material[glbData.materials.Length];
            
            if(streamer.pvsConstructionMode) {
                // Should use a proper shader with PBR lighting
                defaultTransparentMaterial = new Material(defaultMaterial.shader);
                if(0 != objectId && 1 != objectId) {
                    defaultMaterial.SetInt("objectId", objectId);
                    defaultTransparentMaterial.SetInt("objectId", objectId);
                }
                if("" != replacementShaderRenderType) {
                    defaultMaterial.SetOverrideTag("RenderType", replacementShaderRenderType);
                    defaultTransparentMaterial.SetOverrideTag("RenderType", replacementShaderRenderType);
                }
                defaultTransparentMaterial.SetInt("transparent", 1);
                defaultTransparentMaterial.SetVector("_Color", Color.red);
                for (int i = 0; i < materials.Length; i++) {
                    // Only BLEND materials get the transparent copy; OPAQUE, MASK and any other
                    // mode share defaultMaterial.
                    if (glbData.materials[i].alphaMode=="BLEND") {
                        materials[i] = defaultTransparentMaterial;
                    } else {
                        materials[i] = defaultMaterial;
                    }
                }
                return;
            }

            for (int i = 0; i < glbData.materials.Length; i++) {
                GLBMaterial material = glbData.materials[i];

                bool KHR_materials_pbrSpecularGlossiness =  (null != material.extensions && null != material.extensions.KHR_materials_pbrSpecularGlossiness);
                bool KHR_materials_unlit = (null != material.extensions && null != material.extensions.KHR_materials_unlit);
                bool KHR_materials_transmission = false;
                if(null != material.extensions && null != material.extensions.KHR_materials_transmission) { 
                    // Transmission is only honoured with a positive factor and no transmission
                    // texture; otherwise the material is treated as non-transmissive.
                    KHR_materials_transmission = material.extensions.KHR_materials_transmission.transmissionFactor>0.0f && null == material.extensions.KHR_materials_transmission.transmissionTexture;
                }

                string alphaMode = material.alphaMode;
                Vector4 colorOverride = new Vector4(0.0f,0.0f,0.0f,1.0f);
                // Transmissive materials are mapped to alpha blending. If the RGB spread of the
                // base color is under 0.1, the material uses premultiplied alpha scaled by (1 -
                // t); otherwise it uses normal blending scaled by (1 - t/2). Example: (0.9, 0.9,
                // 0.95) with t = 0.8 has spread 0.05 and gets alpha 0.2; (1, 0.2, 0.2) with t =
                // 0.8 gets alpha 0.6 with BLEND. pbrMetallicRoughness is read without a null check
                // here.
                if( KHR_materials_transmission ) { 
                    float[] c = material.pbrMetallicRoughness.baseColorFactor;
                    colorOverride = new Vector4 (c[0], c[1], c[2], c[3]);
                    float cmin = Mathf.Min(Mathf.Min(colorOverride.x, colorOverride.y), colorOverride.z);
                    float cmax = Mathf.Max(Mathf.Max(colorOverride.x, colorOverride.y), colorOverride.z);
                    float eps = cmax - cmin;
                    if (eps < 0.1f) { 
                        colorOverride.w *=  (1.0f - material.extensions.KHR_materials_transmission.transmissionFactor);
                        alphaMode = "PREMULTIPLY";
                    } else {
                        colorOverride.w *= (1.0f - material.extensions.KHR_materials_transmission.transmissionFactor*0.5f); 
                        alphaMode = "BLEND"; 
                    }                  
                    // Clearing both flags sends transmissive materials down the metallic-roughness
                    // branch, which is why PREMULTIPLY never reaches the specular-glossiness
                    // switch below.
                    KHR_materials_unlit = false;
                    KHR_materials_pbrSpecularGlossiness = false;
                }

                bool doubleSided = supportDoubleSided ? material.doubleSided : false;

                // Create GLB material 
                string materialShader = "";
                // We should use a proper shader for URP
                if ( null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) {
                    // URP materials are esentially the same
                    if ("" != cfg.overrideShader) {
                        // The override replaces the shader for every material of the asset; naming
                        // the unlit shader also switches the material to the unlit property setup.
                        materialShader = cfg.overrideShader;
                        if ("RalbeTorGLoD/Unlit" == materialShader) {
                            KHR_materials_unlit = true;
                            KHR_materials_pbrSpecularGlossiness = false;
                        }
                    } else 
                        materialShader = glbShader;
                } else if ("" != cfg.overrideShader) {
                    materialShader = cfg.overrideShader;
                    if ("RalbeTorGLB/KHRUnlit" == materialShader) {
                        KHR_materials_unlit = true;
                        KHR_materials_pbrSpecularGlossiness = false;
                    }
                } else if (KHR_materials_pbrSpecularGlossiness) {
                    // An unknown alphaMode only logs and leaves materialShader empty for
                    // Shader.Find.
                    switch (alphaMode) {
                        case "OPAQUE":
                            materialShader = !doubleSided ? glbShaderKHRSpecularGlossiness : glbShaderKHRSpecularGlossinessDoubleSided;
                            break;
                        case "BLEND":
                            materialShader = !doubleSided ? glbShaderKHRSpecularGlossinessAlpha : glbShaderKHRSpecularGlossinessAlphaDoubleSided;
                            break;
                        case "MASK":
                            materialShader = !doubleSided ? glbShaderKHRSpecularGlossiness : glbShaderKHRSpecularGlossinessDoubleSided;
                            break;
                        default:
                            Debug.LogError($"GLBObject.CreateNode: ERROR - alphaMode not valid");
                            break;
                    }
                } else if (KHR_materials_unlit) {
                    if ( null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) {
                        materialShader = "RalbeTorGLoD/Unlit";
                    } else 
                        materialShader = "RalbeTorGLB/KHRUnlit";
                } else {
                    switch (alphaMode) {
                        case "OPAQUE":
                            materialShader = !doubleSided ? glbShader : glbShaderDoubleSided;
                            break;
                        case "BLEND":
                            materialShader = !doubleSided ? glbShaderAlpha : glbShaderAlphaDoubleSided;
                            break;
                        case "PREMULTIPLY":
                            materialShader = !doubleSided ? glbShaderAlphaPreMultiply : glbShaderAlphaPreMultiplyDoubleSided;
                            break;
                        case "MASK":
                            materialShader = !doubleSided ? glbShader : glbShaderDoubleSided;
                            break;
                        default:
                            Debug.LogError($"GLBObject.CreateNode: ERROR - alphaMode not valid");
                            break;
                    }
                }
                // The material name comes straight from the glTF material name.
                Material mat = new Material(Shader.Find(materialShader));
                mat.name = glbData.materials[i].name;
                if(0 != objectId && 1 != objectId)
                    mat.SetInt("objectId", objectId);
                if("" != replacementShaderRenderType)
                    mat.SetOverrideTag("RenderType", replacementShaderRenderType);

                // Unlit materials only receive a base color and base color texture; emissive,
                // normal, occlusion and alpha settings are skipped.
                if (KHR_materials_unlit) {
                    // Update mode if using URP
                    if ( null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) {
                        mat.SetFloat("_WorkflowMode",1); // Specular metallic mode
                        mat.DisableKeyword("_SPECULAR_SETUP");
                    } else {
                        // The stereo keyword is only set for unlit materials without a render
                        // pipeline asset.
                        if(streamer.IsPlatformSingleStereo()) {
                            mat.EnableKeyword("RalbeTorGLB_SINGLE_STEREO");
                        } else {
                            mat.DisableKeyword("RalbeTorGLB_SINGLE_STEREO");
                        }
                        // With texture pooling the shader reads the shared pool texture and remaps
                        // UVs with the allocation's offset and scale.
                        if(cfg.enableTexturePooling) {
                            mat.EnableKeyword("RalbeTorGLB_TEXTURE_POOLING");
                            mat.SetVector("_UvOffsetScale", textureAllocationResult.offsetScale);
                        }
                    }

                    if (null != material.pbrMetallicRoughness) {
                        float[] baseColorFactor = material.pbrMetallicRoughness.baseColorFactor;
                        Vector4 baseColor = new Vector4(baseColorFactor[0], baseColorFactor[1], baseColorFactor[2], baseColorFactor[3]);
                        mat.SetVector(null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_BaseColor" : "_Color", baseColor);

                        int baseColorTextureIndex = null != material.pbrMetallicRoughness.baseColorTexture ? material.pbrMetallicRoughness.baseColorTexture.index : -1;
                        // An index of -1 or a missing texture reference leaves the shader's
                        // default texture in place.
                        if (baseColorTextureIndex > -1) {
                            int index = glbData.textures[baseColorTextureIndex].source;
                            int texCoord = material.pbrMetallicRoughness.baseColorTexture.texCoord;
                            Texture baseColorTexture = textures[index];
                            if(cfg.enableTexturePooling) {
                                // With pooling the pool handle is bound instead of
                                // textures[index], which stays null on that path.
                                mat.SetTexture(null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_BaseMap" : "_MainTex", textureAllocationResult.handle);
                            } else 
                                mat.SetTexture(null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_BaseMap" : "_MainTex", baseColorTexture);
                            // Any texCoord above 0 is passed to _ActiveUVSet together with the
                            // second-UV-set keyword.
                            if (texCoord > 0) {
                                mat.SetInteger("_ActiveUVSet", texCoord);
                                mat.EnableKeyword("RalbeTorGLB_SECOND_UVSET");
                            }
                        }
                    }
                } else {
                    // Emmisive factor 
                    float[] emissiveFactor = material.emissiveFactor;
                    // The glTF emissive factor is RGB only, so alpha is fixed at 1.
                    Vector4 emissiveColor = new Vector4(emissiveFactor[0], emissiveFactor[1], emissiveFactor[2], 1.0f);
                    mat.SetVector("_EmissionColor", emissiveColor);

                    // Cutoff
                    float alphaCutoff = material.alphaCutoff;
                    
                    // Normal texture
                    {
                        int normalTextureIndex = null != material.normalTexture ? material.normalTexture.index : -1;
                        // The glTF normal scale is passed through unchanged as _BumpScale.
                        if (normalTextureIndex > -1) { 
                            int index = glbData.textures[normalTextureIndex].source;
                            Texture normalTexture = textures[index];
                            mat.SetTexture("_BumpMap", normalTexture);
                            mat.SetFloat("_BumpScale", material.normalTexture.scale);
                        }
                    }

                    // Emission texture
                    {
                        int emisisveTextureIndex = null != material.emissiveTexture ? material.emissiveTexture.index : -1;
                        if (emisisveTextureIndex > -1) { 
                            int index = glbData.textures[emisisveTextureIndex].source;
                            Texture emmisiveTexture = textures[index];
                            mat.SetTexture("_EmissionMap", emmisiveTexture);
                        }
                    }
                    // Occlusion
                    {
                        int occlusionTextureIndex = null != material.occlusionTexture ? material.occlusionTexture.index : -1;
                        if (occlusionTextureIndex > -1) {
                            int index = glbData.textures[occlusionTextureIndex].source;
                            Texture occTexture = textures[index];
                            mat.SetTexture("_OcclusionMap", occTexture);
                        }
                    }
                    // Update mode if using URP
                    if ( null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) {
                        // Cut off                 
                        if ("MASK" == alphaMode) {
                            mat.SetFloat("_AlphaClip",1);
                            mat.EnableKeyword("_ALPHATEST_ON");
                            mat.EnableKeyword("RalbeTorGLB_ALPHA_CUTOFF");
                            mat.SetFloat("_Cutoff", alphaCutoff);
                        } else if ("BLEND" == alphaMode) {
                            // BLEND switches to a transparent surface without depth writes and
                            // with SrcAlpha / OneMinusSrcAlpha blending in the transparent queue,
                            // 3000.
                            mat.SetFloat("_Surface",1);
                            mat.SetInt("_ZWrite",0);
                            mat.SetInt("_SrcBlend",5); // SrcAlpha
                            mat.SetInt("_DstBlend",10); // OneMinusSrcAlpha 
                            mat.renderQueue=3000;
                        } else if ("PREMULTIPLY" == alphaMode) {
                            // PREMULTIPLY blends with One / OneMinusSrcAlpha, so the shader's
                            // color is expected to be already multiplied by alpha.
                            mat.SetFloat("_Surface",1);
                            mat.SetInt("_ZWrite",0);
                            mat.SetInt("_SrcBlend",1); // One,
                            mat.SetInt("_DstBlend",10); // OneMinusSrcAlpha
                            mat.renderQueue=3000;
                        } else {
                            // OPAQUE and unknown modes turn alpha testing off.
                            mat.DisableKeyword("_ALPHATEST_ON");
                            mat.SetFloat("_Cutoff", 0);
                        }

                        // Double sided
                        if (doubleSided) { 
                            // A _Cull value of 0 is CullMode.Off, so both faces are drawn.
                            mat.EnableKeyword("_DOUBLESIDED");
                            mat.SetFloat("_Cull", 0.0f);
                        }
                    }  else if ("MASK" == alphaMode) {
                        // Without a render pipeline asset only MASK needs a property here;
                        // blending and culling come from the shader variant chosen above.
                        mat.SetFloat("_AlphaCutoff", alphaCutoff);
                        mat.EnableKeyword("RalbeTorGLB_ALPHA_CUTOFF");
                    }

                    if (null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) {
                        mat.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
                        mat.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                    }
                    // Enabled on every lit material so renderers that share it can use GPU
                    // instancing.
                    mat.enableInstancing = true;

                    // Specular-glossiness materials use property names that depend on whether a
                    // render pipeline asset is set; with one, the specular setup is also enabled.
                    if (KHR_materials_pbrSpecularGlossiness) {
                        float[] diffuseFactor = material.extensions.KHR_materials_pbrSpecularGlossiness.diffuseFactor;
                        Vector4 diffuseColor = new Vector4(diffuseFactor[0], diffuseFactor[1], diffuseFactor[2], diffuseFactor[3]);

                        float[] specularFactor = material.extensions.KHR_materials_pbrSpecularGlossiness.specularFactor;
                        Vector3 specularColor = new Vector3(specularFactor[0], specularFactor[1], specularFactor[2]);

                        float glossinessFactor = material.extensions.KHR_materials_pbrSpecularGlossiness.glossinessFactor;

                        // Non Metallic workflow
                        mat.SetVector(null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_SpecColor" : "_SpecularFactor", specularColor);
                        mat.SetFloat(null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_Smoothness" : "_GlossinessFactor", glossinessFactor);
                        // Albedo
                        mat.SetVector( null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_BaseColor" : "_Color", diffuseColor);

                        // Update mode if using URP
                        if ( null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) {
                            mat.SetFloat("_WorkflowMode",0); // Specular non metallic workflow
                            mat.EnableKeyword("_SPECULAR_SETUP");
                        }

                        int diffuseTextureIndex = null != material.extensions.KHR_materials_pbrSpecularGlossiness.diffuseTexture ? material.extensions.KHR_materials_pbrSpecularGlossiness.diffuseTexture.index : -1;
                        if (diffuseTextureIndex > -1) {
                            int index = glbData.textures[diffuseTextureIndex].source;
                            int texCoord = material.extensions.KHR_materials_pbrSpecularGlossiness.diffuseTexture.texCoord;
                            Texture diffuseTexture = textures[index];
                            mat.SetTexture( null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_BaseMap" : "_MainTex", diffuseTexture);
                            if (texCoord > 0) {
                                mat.SetInteger("_ActiveUVSet", texCoord);
                                mat.EnableKeyword("RalbeTorGLB_SECOND_UVSET");
                            }
                        }

                        int specularGlossinessTextureIndex = null != material.extensions.KHR_materials_pbrSpecularGlossiness.specularGlossinessTexture ? material.extensions.KHR_materials_pbrSpecularGlossiness.specularGlossinessTexture.index : -1;
                        if (specularGlossinessTextureIndex > -1) {
                            int index = glbData.textures[specularGlossinessTextureIndex].source;
                            Texture specularGlossinessTexture = textures[index];
                            mat.SetTexture( null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ?  "_SpecGlossMap" : "_SpecularGlossinessMap", specularGlossinessTexture);
                        }
                    } else {
                        if (null != material.pbrMetallicRoughness) {
                            // For transmissive materials colorOverride was already computed with
                            // the reduced alpha, so the raw base color must not overwrite it.
                            if(!KHR_materials_transmission) {
                                float[] baseColorFactor = material.pbrMetallicRoughness.baseColorFactor;
                                colorOverride = new Vector4(baseColorFactor[0], baseColorFactor[1], baseColorFactor[2], baseColorFactor[3]);
                            }
                            
                            // Material properties
                            float metallicFactor = material.pbrMetallicRoughness.metallicFactor;
                            float roughnessFactor = material.pbrMetallicRoughness.roughnessFactor;
                            
                            mat.SetFloat("_Metallic", metallicFactor);
                            // The glTF roughness factor is written unchanged to whichever property
                            // name is selected.
                            mat.SetFloat(null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_Smoothness" : "_Roughness", roughnessFactor);
                            mat.SetVector( null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_BaseColor" : "_Color", colorOverride);

                            int baseColorTextureIndex = null != material.pbrMetallicRoughness.baseColorTexture ? material.pbrMetallicRoughness.baseColorTexture.index : -1;
                            if (baseColorTextureIndex > -1) {
                                int index = glbData.textures[baseColorTextureIndex].source;
                                int texCoord = material.pbrMetallicRoughness.baseColorTexture.texCoord;
                                Texture baseColorTexture = textures[index];
                                mat.SetTexture(null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ? "_BaseMap" : "_MainTex", baseColorTexture);
                                if (texCoord > 0) {
                                    mat.SetInteger("_ActiveUVSet", texCoord);
                                    mat.EnableKeyword("RalbeTorGLB_SECOND_UVSET");
                                }
                            }
                            // The glTF metallic-roughness texture is bound to the metallic map
                            // property of the active pipeline.
                            int metallicRoughnessTextureIndex = null != material.pbrMetallicRoughness.metallicRoughnessTexture ? material.pbrMetallicRoughness.metallicRoughnessTexture.index : -1;
                            if (metallicRoughnessTextureIndex > -1) {
                                int index = glbData.textures[metallicRoughnessTextureIndex].source;
                                Texture metallicGlossinessTexture = textures[index];
                                mat.SetTexture(null!=UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline ?  "_MetallicGlossMap" : "_MetallicRoughnessMap", metallicGlossinessTexture);
                            }
                        }

                        // Update mode if using URP
                        if ( null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) {
                            mat.SetFloat("_WorkflowMode",1); // Specular metallic mode
                            mat.DisableKeyword("_SPECULAR_SETUP");
                        }
                    }
                }
                
                
                // Parameter override 
                if ( null != UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline) {
                    // Trigger update to match GUI behavior
                    mat.shader = mat.shader;
                }
                // Only values that are set override; _Roughness and _Color are written under those
                // names regardless of pipeline.
                if (null != cfg.materialConfig) {
                    if (cfg.materialConfig._Metallic.HasValue) {
                        mat.SetFloat("_Metallic",cfg.materialConfig._Metallic.Value);
                    }
                    if (cfg.materialConfig._Roughness.HasValue) {
                        mat.SetFloat("_Roughness",cfg.materialConfig._Roughness.Value);
                    }
                    if (cfg.materialConfig._Color.HasValue) {
                        mat.SetColor("_Color",cfg.materialConfig._Color.Value);
                    }
                }
                materials[i] = mat;
            }
        }
        #endregion
        #region CreateMesh

        /// <summary>
        /// Builds one Unity mesh from one indexed glTF primitive, copying from the binary chunk.
        /// With four or fewer attributes each attribute gets its own vertex stream in descriptor
        /// order. Otherwise position uses stream 0, normal, tangent and UVs are interleaved into
        /// stream 1, and color uses stream 2. Non-float normals, tangents or UVs free the slot and
        /// return null. The byte total is registered with meshMngr.
        /// </summary>
        public Mesh CreateMesh(byte[] binaryData, GLBData glbData, int meshId, int primitiveId) {
            ulong requestedSize = 0;
            memMngr.AddMeshSlot();
            Mesh mesh = meshMngr.GetSlot();

            GLBPrimitive meshPrimitive = glbData.meshes[meshId].primitives[primitiveId];
            int posIndex        = meshPrimitive.GetAttributeIndex("POSITION");
            int normalIndex     = meshPrimitive.GetAttributeIndex("NORMAL");
            int texcoord0Index  = meshPrimitive.GetAttributeIndex("TEXCOORD_0");
            int texcoord1Index  = meshPrimitive.GetAttributeIndex("TEXCOORD_1");
            int tangentIndex    = meshPrimitive.GetAttributeIndex("TANGENT");
            int colorIndex      = meshPrimitive.GetAttributeIndex("COLOR_0");

            // Counts position plus every present attribute. The value decides the layout: four or
            // fewer means one stream per attribute, and more means the three-stream split.
            int     realAttributeCount  = 1; // Vertex positions are always included
            // It also counts normal (3) and tangent (4) floats, because those share stream 1 with
            // the UVs in the split layout. Example: normal, tangent, UV0 and UV1 give 11 floats
            // per vertex.
            int     texStreamSize       = 0; // Number of floating points for the texture coordinates
            if(-1 != normalIndex)   { realAttributeCount++; texStreamSize+=3; }    
            if(-1 != texcoord0Index){ realAttributeCount++; texStreamSize+=2; }
            if(-1 != texcoord1Index){ realAttributeCount++; texStreamSize+=2; }
            if(-1 != tangentIndex)  { realAttributeCount++; texStreamSize+=4; }
            if(-1 != colorIndex)    { realAttributeCount++; }
            
            // The vertex count for the whole mesh comes from the position accessor.
            GLBAccessor accessorElem            = glbData.accessors[posIndex];
            GLBBufferView byteBufferView        = glbData.bufferViews[accessorElem.bufferView];
            int attributeCount = 0;
            
            // Describe the attributes
            List<VertexAttributeDescriptor> attributeDescriptor = new List<VertexAttributeDescriptor>();
            // Descriptor order must match the order of the SetVertexBufferData calls below
            // (position, normal, tangent, UV0, UV1, color), because attributeCount assigns stream
            // numbers in that order.
            attributeDescriptor.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, attributeCount++));
            if(-1 != normalIndex) { 
                // Before we had 4 attributes: Position, Normals, Color, and Texcoord combined. 
                // Now, tex will always be streamed separately 
                // Fix offset to be always 1 - if realAttributeCount is higher than 4 - we will split normal, color, texcoord and tangents out of the geometry
                attributeDescriptor.Add(new VertexAttributeDescriptor(VertexAttribute.Normal,   VertexAttributeFormat.Float32, 3, (realAttributeCount<=4) ? attributeCount++ : 1)); 
            }
            if(-1 != tangentIndex) { 
                attributeDescriptor.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent,  VertexAttributeFormat.Float32, 4, (realAttributeCount<=4) ? attributeCount++ : 1));
            }
            if(-1 != texcoord0Index) { 
                // Texcoords are Float32 ==> Type changed
                attributeDescriptor.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, (realAttributeCount<=4) ? attributeCount++ : 1)); 
            }
            if(-1 != texcoord1Index) { 
                attributeDescriptor.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 2, (realAttributeCount<=4) ? attributeCount++ : 1)); 
            }
            
            int     colorByteStride = -1;
            // Vertex color is almost always a 3 or 4-component type.
            if(-1 != colorIndex) {  
                GLBAccessor accessorColor   = glbData.accessors[colorIndex];
                GLBBufferView byteDataColor = glbData.bufferViews[accessorColor.bufferView];

                // Element size is taken from the view's stride, or from byte length divided by the
                // vertex count when there is no stride. Example: 400 bytes for 100 vertices gives
                // 4, so RGBA is read as UNorm8.
                int bytesPerValue = byteDataColor.byteLength / accessorElem.count;
                colorByteStride = byteDataColor.byteStride == 0 ? bytesPerValue : byteDataColor.byteStride;

                switch(colorByteStride) { 
                    case 4: {   // UNorm8 // Byte to Vector4 (Byte-Vector4 - 4 bytes)
                                attributeDescriptor.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, (realAttributeCount<=4) ? attributeCount++ : 2));
                                break;
                            }
                    case 8:  { 
                        attributeDescriptor.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm16, 4, (realAttributeCount<=4) ? attributeCount++ : 2));
                        break;
                    }
                    case 16: { 
                        attributeDescriptor.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, (realAttributeCount<=4) ? attributeCount++ : 2));
                        break;
                    }
                    // Any other size, such as a 12-byte float RGB color, drops vertex color
                    // entirely.
                    default: {
                        colorByteStride = -1;
                        break;
                    }
                }
            }

            // Assign the attributes
            mesh.SetVertexBufferParams(accessorElem.count, attributeDescriptor.ToArray());

            attributeCount = 0;
            int sizeVerteces = 3*4; // 3 floats mandatory
            // If vertex data is interleaved we cannot copy to separate buffers
            if (sizeVerteces == byteBufferView.byteStride || 0 == byteBufferView.byteStride) {
                mesh.SetVertexBufferData(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset, 0, accessorElem.count * sizeVerteces, attributeCount++);
            } else {
                byte[] vertices = new byte[accessorElem.count * sizeVerteces];
                for (int i = 0; i < accessorElem.count; i++)
                    System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset + i * byteBufferView.byteStride, vertices, i * sizeVerteces, sizeVerteces);
                mesh.SetVertexBufferData(vertices, 0, 0, accessorElem.count * sizeVerteces, attributeCount++);
            }
            // requestedSize accumulates the bytes of each uploaded attribute and of the indices;
            // it is registered with meshMngr and, during warmup, added to cfg.meshMemoryFootprint.
            requestedSize += (ulong)(accessorElem.count * sizeVerteces);

            // Normals
            float[] normalValues = null;
            if (-1 != normalIndex) {
                accessorElem = glbData.accessors[normalIndex];
                byteBufferView = glbData.bufferViews[accessorElem.bufferView];
                if (GLBUtils.ComponentType.Float != accessorElem.componentType) {
                    Debug.LogError($"GLBObject.CreateMesh: ERROR - componentType for normal not handled yet: {accessorElem.componentType}");
                    if (null != mesh)
                        meshMngr.Free(mesh);
                    return null;
                }
                int sizeNormals = 3*4; // componentTypeSize 4 + type size 3
                if (sizeNormals == byteBufferView.byteStride || 0 == byteBufferView.byteStride) {
                    // In the split layout the normals are only copied into a float array here and
                    // are uploaded later as part of the interleaved stream 1.
                    if (realAttributeCount > 4) {
                            normalValues = new float[accessorElem.count*3]; 
                            System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset,normalValues,0,3*accessorElem.count*4);
                    } else {
                        mesh.SetVertexBufferData(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset, 0, 3*accessorElem.count*4, attributeCount++);
                    }
                } else {
                    // Strided normals are gathered into a packed array; in the per-stream layout
                    // that array is uploaded at once, otherwise it waits for the interleave step.
                    normalValues = new float[accessorElem.count*3]; 
                    for (int i = 0; i < accessorElem.count; i++)
                        System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset + i * byteBufferView.byteStride, normalValues, i*3*4, sizeNormals);

                    if (realAttributeCount<=4) {
                        mesh.SetVertexBufferData(normalValues, 0, 0, accessorElem.count*3, attributeCount++);
                    }
                }
                requestedSize += (ulong)(accessorElem.count * sizeNormals);
            }

            // Tangent
            float[] tangentValues = null;
            if (-1 != tangentIndex) {
                accessorElem = glbData.accessors[tangentIndex];
                byteBufferView = glbData.bufferViews[accessorElem.bufferView];
                if (GLBUtils.ComponentType.Float != accessorElem.componentType) {
                    Debug.LogError($"GLBObject.CreateMesh: ERROR - componentType for tangent not handled yet: {accessorElem.componentType}");
                    if (null != mesh)
                        meshMngr.Free(mesh);
                    return null;
                }
                int sizeTangent = 4 * 4;    // floating points 4 times 4 bytes
                // Same three cases as normals, with 16-byte tangents.
                if (sizeTangent == byteBufferView.byteStride || 0 == byteBufferView.byteStride) {
                    if (realAttributeCount > 4) {
                            tangentValues = new float[accessorElem.count*4]; 
                            System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset,tangentValues,0,4*accessorElem.count*4);
                    } else {
                        mesh.SetVertexBufferData(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset, 0, accessorElem.count * sizeTangent, attributeCount++);
                    }
                } else {
                    tangentValues = new float[accessorElem.count*4]; 
                    for (int i = 0; i < accessorElem.count; i++)
                        System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset + i * byteBufferView.byteStride, tangentValues, i*4*4,sizeTangent);
                    
                    if (realAttributeCount<=4) {
                        mesh.SetVertexBufferData(tangentValues, 0, 0, accessorElem.count*4, attributeCount++);
                    }
                }
                requestedSize += (ulong)(accessorElem.count * sizeTangent);
            }
            
            // Texture coordinates 0
            float[] texcoord0Values = null;
            if (-1 != texcoord0Index) {
                accessorElem = glbData.accessors[texcoord0Index];
                byteBufferView = glbData.bufferViews[accessorElem.bufferView];

                if (GLBUtils.ComponentType.Float != accessorElem.componentType) {
                    Debug.LogError($"GLBObject.CreateMesh: ERROR - componentType for texCoord not handled yet: {accessorElem.componentType}");
                    if (null != mesh)
                        meshMngr.Free(mesh);
                    return null;
                }

                int sizeTex = 2*4;
                // Same three cases as normals, with 8-byte UV pairs.
                if (sizeTex == byteBufferView.byteStride || 0 == byteBufferView.byteStride) {
                    if (realAttributeCount > 4) {
                            texcoord0Values = new float[accessorElem.count*2]; 
                            System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset,texcoord0Values,0,2*accessorElem.count*4);
                    } else {
                        mesh.SetVertexBufferData(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset, 0, 2 * accessorElem.count * 4, attributeCount++);
                    }
                } else {
                    texcoord0Values = new float[accessorElem.count*2]; 
                    for (int i = 0; i < accessorElem.count; i++) 
                        System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset + i * byteBufferView.byteStride, texcoord0Values, i*2*4, sizeTex);

                    if (realAttributeCount<=4) {
                        mesh.SetVertexBufferData(texcoord0Values, 0, 0, accessorElem.count*2, attributeCount++);
                    }
                }
                requestedSize += (ulong)(accessorElem.count * sizeTex);
            }

            // Texture coordinates 1
            float[] texcoord1Values = null;
            if (-1 != texcoord1Index) {
                accessorElem = glbData.accessors[texcoord1Index];
                byteBufferView = glbData.bufferViews[accessorElem.bufferView];

                if (GLBUtils.ComponentType.Float != accessorElem.componentType) {
                    Debug.LogError($"GLBObject.CreateMesh: ERROR - componentType for texCoord not handled yet: {accessorElem.componentType}");
                    if (null != mesh)
                        meshMngr.Free(mesh);
                    return null;
                }

                int sizeTex = 2*4;
                // Same handling as UV0, for the second UV set.
                if (sizeTex == byteBufferView.byteStride || 0 == byteBufferView.byteStride) {
                    if (realAttributeCount > 4) {
                            texcoord1Values = new float[accessorElem.count*2]; 
                            System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset,texcoord1Values,0,2*accessorElem.count*4);
                    } else {
                        mesh.SetVertexBufferData(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset, 0, 2 * accessorElem.count * 4, attributeCount++);
                    }
                } else {
                    texcoord1Values = new float[accessorElem.count*2]; 
                    for (int i = 0; i < accessorElem.count; i++) 
                        System.Buffer.BlockCopy(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset + i * byteBufferView.byteStride, texcoord1Values, i*2*4, sizeTex);

                    if (realAttributeCount<=4) {
                        mesh.SetVertexBufferData(texcoord1Values, 0, 0, accessorElem.count*2, attributeCount++);
                    }
                }
                requestedSize += (ulong)(accessorElem.count * sizeTex);
            }

            // Vertex colors
            if (-1 != colorByteStride) {
                GLBAccessor accessorColor   = glbData.accessors[colorIndex];
                GLBBufferView byteDataColor = glbData.bufferViews[accessorColor.bufferView];
                // Colors are uploaded straight from the binary chunk, since colorByteStride
                // already equals the element size. In the split layout they go to stream 2,
                // matching the descriptor.
                mesh.SetVertexBufferData(binaryData, byteDataColor.byteOffset + accessorColor.byteOffset, 0, accessorColor.count * colorByteStride, (realAttributeCount<=4) ? attributeCount++ : 2);
                requestedSize += (ulong)(accessorColor.count * colorByteStride);
            }

            // Put texture data in separate buffer
            if (realAttributeCount > 4) {
                float[] texdata = new float[accessorElem.count * texStreamSize];
                for (int i = 0; i < accessorElem.count; i++) {
                    int     streampos = i*texStreamSize;
                    if (null!=normalValues) {
                        int indexNormal = i*3;
                        texdata[streampos++]=normalValues[indexNormal++];texdata[streampos++]=normalValues[indexNormal++];texdata[streampos++]=normalValues[indexNormal++];
                    }
                    if (null!=tangentValues) {
                        int indexTangent = i*4;
                        texdata[streampos++]=tangentValues[indexTangent++];texdata[streampos++]=tangentValues[indexTangent++];texdata[streampos++]=tangentValues[indexTangent++];texdata[streampos++]=tangentValues[indexTangent++];
                    }
                    if (null!=texcoord0Values) {
                        int indexTexCoord0 = i*2;
                        texdata[streampos++]=texcoord0Values[indexTexCoord0++];texdata[streampos++]=texcoord0Values[indexTexCoord0++];
                    }
                    if (null!=texcoord1Values) {
                        int indexTexCoord1 = i*2;
                        texdata[streampos++]=texcoord1Values[indexTexCoord1++];texdata[streampos++]=texcoord1Values[indexTexCoord1++];
                    }
                }
                mesh.SetVertexBufferData(texdata, 0, 0, texStreamSize*accessorElem.count, 1);
            }

            // Indices
            int indicesIndex = meshPrimitive.indices;
            accessorElem = glbData.accessors[indicesIndex];
            byteBufferView = glbData.bufferViews[accessorElem.bufferView];

            // Unity index buffers are 16 or 32 bits, so byte indices are widened to ushort and
            // counted as 2 bytes each.
            if (GLBUtils.ComponentType.UnsignedByte == accessorElem.componentType) {
                // Convert unsigned byte to 16-bit indices
                ushort[] indices = new ushort[accessorElem.count];
                int byteOffset = byteBufferView.byteOffset + accessorElem.byteOffset;
                for (int i = 0; i < accessorElem.count; i++) {
                    indices[i] = binaryData[byteOffset++];
                }
                mesh.SetIndexBufferParams(accessorElem.count, IndexFormat.UInt16);
                mesh.SetIndexBufferData(indices, 0, 0, accessorElem.count, MeshUpdateFlags.Default);
                requestedSize += (ulong)(accessorElem.count * 2);
            } else if (GLBUtils.ComponentType.UnsignedShort == accessorElem.componentType) {
                mesh.SetIndexBufferParams(accessorElem.count, IndexFormat.UInt16);
                mesh.SetIndexBufferData(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset, 0, accessorElem.count * 2, MeshUpdateFlags.Default);
                requestedSize += (ulong)(accessorElem.count * 2);
            } else if (GLBUtils.ComponentType.UnsignedInt == accessorElem.componentType) {
                mesh.SetIndexBufferParams(accessorElem.count, IndexFormat.UInt32);
                mesh.SetIndexBufferData(binaryData, byteBufferView.byteOffset + accessorElem.byteOffset, 0, accessorElem.count * 4, MeshUpdateFlags.Default);
            
                requestedSize += (ulong)(accessorElem.count * 4);
            
            } else {
                // Any other index type returns null, leaving a null entry in meshes.
                Debug.LogError($"GLBObject.CreateMesh: ERROR - componentType not handled yet: {accessorElem.componentType}");
                return null;
            }

            // https://forum.unity.com/threads/advantages-of-using-topology-quads-vs-triangles.1303708/#post-8242419
            var descriptor = new SubMeshDescriptor(0, accessorElem.count, MeshTopology.Triangles);
            descriptor.baseVertex = 0;
            SubMeshDescriptor[] descriptors = new SubMeshDescriptor[]{descriptor};
            mesh.SetSubMeshes(descriptors);

            meshMngr.Register(mesh, requestedSize);
            if (warmup) {
                cfg.meshMemoryFootprint += requestedSize;
            }

            return mesh;
        }
        
        /// <summary>
        /// Hierarchical build. One inactive GameObject is made per glTF node with its local TRS and
        /// parented to parent_transform. Children are recursed before this node's own primitive
        /// objects are attached under it. Only node objects are added to nodes; primitive objects
        /// are reached through their node.
        /// </summary>
        public void LoadNodes(byte[] binaryData, GLBData glbData, GLBNode node, Transform parent_transform) {
            // Create a new GameObject based on node properties (ex. transform)
            Matrix4x4 nodeMatrix = Matrix4x4.identity;
            // Matrix4x4's integer indexer is column-major, as is the glTF matrix array, so the 16
            // values copy across in order.
            if(node.matrix.Length == 16) {
                for(int i = 0; i < 16; i++) {
                    nodeMatrix[i] = node.matrix[i];
                }
            } else {
                bool    usesTRS = false;
                Vector3     _t = Vector3.zero;
                Quaternion  _r = Quaternion.identity;
                Vector3     _s = Vector3.one;
                if(node.translation.Length == 3) {
                    _t  = new Vector3(  node.translation[0],    //X
                                        node.translation[1],    //Y
                                        node.translation[2]);   //Z
                    usesTRS = true;
                }
                if(node.scale.Length == 3) {
                    _s  = new Vector3(  node.scale[0],  //X
                                        node.scale[1],  //Y
                                        node.scale[2]); //Z
                    usesTRS = true;
                }
                if(node.rotation.Length == 4) {
                    _r  = new Quaternion(   node.rotation[0],   //X
                                            node.rotation[1],   //Y
                                            node.rotation[2],   //Z
                                            node.rotation[3]);  //W
                    usesTRS = true;
                }
                // Missing components keep identity defaults; a node with no matrix and no TRS
                // stays at identity.
                if(usesTRS) {
                    nodeMatrix  = Matrix4x4.TRS(_t, _r, _s);
                }
            }
            
            GameObject nodeTrafo = new GameObject(node.name);
            // Created inactive; ToggleGameObject or ToggleSoft later activates the nodes.
            nodeTrafo.SetActive(false);

            nodeTrafo.transform.localPosition = nodeMatrix.GetPosition();
            nodeTrafo.transform.localRotation = nodeMatrix.rotation;
            nodeTrafo.transform.localScale = nodeMatrix.lossyScale;
            // The local pose is set before SetParent with worldPositionStays false, so it is kept
            // as given.
            nodeTrafo.transform.SetParent(parent_transform, false);
            nodes.Add(nodeTrafo);

            // Recursively load child nodes
            if (null != node.children) {
                for (int i = 0; i < node.children.Length; i++) {
                     int id = node.children[i];
                     if (-1 != id) {
                        GLBNode childNode = glbData.nodes[id];
                        LoadNodes(binaryData, glbData, childNode, nodeTrafo.transform);
                     }
                }
            }
            int meshId = node.mesh;
            if (-1 != meshId ) {
                GLBMesh mesh = glbData.meshes[meshId];

                int meshOffset = 0;
                for (int j = 0; j < mesh.primitives.Length; j++) {
                    GLBPrimitive primitive = mesh.primitives[j];
                    if(-1 != primitive.indices)  {
                        // meshOffset counts only indexed primitives, matching the row layout of
                        // primitiveToMeshTable built in Create.
                        int indMesh = primitiveToMeshTable[meshId][meshOffset++];
                        Mesh primitiveMesh = meshes[indMesh];
                        GameObject primitiveObject = new GameObject(mesh.name);
                        MeshFilter filter = primitiveObject.AddComponent<MeshFilter>();
                        filter.sharedMesh = primitiveMesh;
                        primitiveObject.transform.SetParent(nodeTrafo.transform, false);

                        MeshRenderer renderer = primitiveObject.AddComponent<MeshRenderer>();
                        // During warmup the renderer gets no material and is not recorded for
                        // visualization switching.
                        if (!warmup) {
                            if (-1 == primitive.material) {
                                renderer.material = defaultMaterial;
                            } else {
                                renderer.material = materials[primitive.material];
                            }
                            meshRendererToMaterialIndex.Add(renderer, primitive.material);

                        
                            if (true == cfg.generateCollider) {
                                MeshCollider collider = primitiveObject.AddComponent<MeshCollider>();
                                collider.sharedMesh = filter.sharedMesh;
                                // Convex mesh colliders are created for every primitive when
                                // cfg.generateCollider is set.
                                collider.convex = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flattened build. No GameObject is created per glTF node; world matrices are accumulated
        /// as parent * node, and each indexed primitive becomes one inactive object directly under
        /// this GameObject with the decomposed combined matrix. Example: a root R with child C
        /// gives C's primitives M_R * M_C. Children are recursed first, so their primitives appear
        /// in nodes before the parent's.
        /// </summary>
        public void LoadNodes(byte[] binaryData, GLBData glbData, GLBNode node, Matrix4x4 parent_matrix) {
            // Create a new GameObject based on node properties (ex. transform)
            Matrix4x4 nodeMatrix = Matrix4x4.identity;
            if(node.matrix.Length == 16) {
                for(int i = 0; i < 16; i++) {
                    nodeMatrix[i] = node.matrix[i];
                }
            } else {
                bool    usesTRS = false;
                Vector3     _t = Vector3.zero;
                Quaternion  _r = Quaternion.identity;
                Vector3     _s = Vector3.one;
                if(node.translation.Length == 3) {
                    _t  = new Vector3(  node.translation[0],    //X
                                        node.translation[1],    //Y
                                        node.translation[2]);   //Z
                    usesTRS = true;
                }
                if(node.scale.Length == 3) {
                    _s  = new Vector3(  node.scale[0],  //X
                                        node.scale[1],  //Y
                                        node.scale[2]); //Z
                    usesTRS = true;
                }
                if(node.rotation.Length == 4) {
                    _r  = new Quaternion(   node.rotation[0],   //X
                                            node.rotation[1],   //Y
                                            node.rotation[2],   //Z
                                            node.rotation[3]);  //W
                    usesTRS = true;
                }
                if(usesTRS) {
                    nodeMatrix  = Matrix4x4.TRS(_t, _r, _s);
                }
            }
            nodeMatrix = parent_matrix * nodeMatrix; // Combine matrices
            
            // Recursively load child nodes
            if (null != node.children) {
                for (int i = 0; i < node.children.Length; i++) {
                     int id = node.children[i];
                     if (-1 != id) {
                        GLBNode childNode = glbData.nodes[id];
                        LoadNodes(binaryData, glbData, childNode, nodeMatrix);
                     }
                }
            }
            int meshId = node.mesh;
            if (-1 != meshId ) {
                GLBMesh mesh = glbData.meshes[meshId];

                int meshOffset = 0;
                for (int j = 0; j < mesh.primitives.Length; j++) {
                    GLBPrimitive primitive = mesh.primitives[j];
                    if(-1 != primitive.indices)  {
                        int indMesh = primitiveToMeshTable[meshId][meshOffset++];
                        Mesh primitiveMesh = meshes[indMesh];
                        GameObject    primitiveObject = new GameObject(node.name);

                        primitiveObject.SetActive(false);
                        primitiveObject.transform.localPosition = nodeMatrix.GetPosition();
                        primitiveObject.transform.localRotation = nodeMatrix.rotation;
                        primitiveObject.transform.localScale = nodeMatrix.lossyScale;
                        // When the decomposed x scale is negative, the signs of x and z are both
                        // flipped. Example: (-1, 1, 1) becomes (1, 1, -1).
                        if(nodeMatrix.lossyScale.x < 0.0f) {
                            Debug.LogWarning("GLBObject.ApplyFlattenedMatrix ERROR: Trying to fix negative scaling:" + node.name);
                            primitiveObject.transform.localScale = new Vector3( -1.0f*nodeMatrix.lossyScale.x,
                                                                                nodeMatrix.lossyScale.y,
                                                                                -1.0f*nodeMatrix.lossyScale.z);
                        }
                        primitiveObject.transform.SetParent(gameObject.transform, false);
                        MeshFilter filter = primitiveObject.AddComponent<MeshFilter>();
                        filter.sharedMesh = primitiveMesh;

                        MeshRenderer renderer = primitiveObject.AddComponent<MeshRenderer>();
                        if (!warmup) {
                            if (-1 == primitive.material) {
                                renderer.material = defaultMaterial;
                            } else {
                                renderer.material = materials[primitive.material];                       
                            }
                            meshRendererToMaterialIndex.Add(renderer, primitive.material);

                            if (true == cfg.generateCollider) {
                                MeshCollider collider = primitiveObject.AddComponent<MeshCollider>();
                                collider.sharedMesh = filter.sharedMesh;
                                collider.convex = true;
                            }
                        }
                        // Only primitive objects enter nodes in this mode; OnLoaded later wraps
                        // each one in its own transform object.
                        nodes.Add(primitiveObject);
                    }
                }
            }
        }

        #endregion
        #region GameObject & RendererStuff

        /// <summary>
        /// Activates or deactivates every entry of nodes. In hierarchical mode this includes every
        /// node object, and with them their primitive children.
        /// </summary>
        public void ToggleGameObject(bool hidden) {
            wantsToBeTraversed = !hidden;
            foreach (GameObject node in nodes) {
                    node.SetActive(!hidden);
            }
        }

        /// <summary>
        /// With colliders enabled, objects are kept active so their colliders stay in effect, and
        /// only renderers are switched. The exception is an inactive object being shown, which is
        /// activated. Without colliders visibility is plain activation.
        /// </summary>
        public void ToggleSoft (bool hidden) {
            wantsToBeRendered = !hidden;
            foreach (GameObject node in nodes) {
                if (cfg.generateCollider) {
                    // If collider forces to be active, activate
                    if (false == node.activeSelf && true == wantsToBeRendered) {
                        node.SetActive(wantsToBeRendered);
                    } else {
                        if ( !cfg.flattenHierarchy) {
                            // Passing true includes renderers on inactive children, so hidden
                            // subtrees are switched as well.
                            MeshRenderer[]  meshRenderer = node.GetComponentsInChildren<MeshRenderer>(true);
                            foreach (MeshRenderer renderer in meshRenderer) {
                                renderer.enabled = wantsToBeRendered;
                            }
                        } else 
                            node.GetComponent<MeshRenderer>().enabled = wantsToBeRendered;
                    }
                } else {
                    node.SetActive(wantsToBeRendered);
                }
            }
        }
        
        /// <summary>
        /// Must run before ParseMaterials in PVS construction mode and before LoadNodes assigns
        /// materials to primitives without one, since both read defaultMaterial. glbShader reflects
        /// the render-pipeline choice made in Awake.
        /// </summary>
        public void SetDefaultShader() {
            string shader = "" == cfg.overrideShader ? glbShader : cfg.overrideShader;
            defaultMaterial = new Material(Shader.Find(shader));
            if(0 != objectId && 1 != objectId)
                defaultMaterial.SetInt("objectId", objectId);
            if("" != replacementShaderRenderType)
                defaultMaterial.SetOverrideTag("RenderType", replacementShaderRenderType);
        }

        /// <summary>
        /// Has a null guard for materials, which the setters below lack.
        /// </summary>
        public void EnableClippingPlanesInShader (bool flag) {
            if (null == materials)
                return;
            if (flag) {
                // set shader param to use clp planes
                foreach (Material material in materials) {
                    material.EnableKeyword("RalbeTorGLB_CLIPPING");
                }
            } else {
                // set shader param to not use clp planes
                foreach (Material material in materials) {
                    material.DisableKeyword("RalbeTorGLB_CLIPPING");
                }
            }
        } 

        /// <summary>
        /// _InfiniteClippingPlane is passed as 0 or 1, and cpCount tells the shader how many array
        /// entries are in use.
        /// </summary>
        public void     UpdateClippingPlanesInShader(Matrix4x4[] planeMatrices, bool infinite, int cpCount) {
            // set shader param for clp plane matrices 4x4 matrices
            foreach (Material material in materials) {
                material.SetInteger("_InfiniteClippingPlane", infinite? 1 : 0);
                material.SetInt("_NumClippingPlanes", cpCount);
                material.SetMatrixArray("_PlaneMatrices", planeMatrices);
            }
        }

        public void     UpdateClippingPlaneVisualizationInShader(Color[] planeColors, Vector4[] planeVisParameters) {
            // set shader param for vis color&parameters
            foreach (Material material in materials) {
                material.SetVectorArray("_PlaneVisParameters", planeVisParameters);
                material.SetColorArray("_PlaneHighlightColors", planeColors);
            }
        }

        /// <summary>
        /// Each setter forwards one shader property to every entry of materials. In PVS
        /// construction mode those entries are the shared default materials, so the value also
        /// reaches primitives without a glTF material. All setters iterate materials directly, so
        /// ParseMaterials must have run.
        /// </summary>
        public void     SetUniformBuffer(string name, ComputeBuffer buffer) {
            foreach (Material material in materials) {
                material.SetBuffer(name, buffer);
            }
        }
        public void     SetUniformBuffer(string name, GraphicsBuffer buffer) {
            foreach (Material material in materials) {
                material.SetBuffer(name, buffer);
            }
        }
        public void     SetUniformColor(string name, Color value) {
            foreach (Material material in materials) {
                material.SetColor(name, value);
            }
        }
        public void     SetUniformColorArray(string name, Color[] values) {
            foreach (Material material in materials) {
                material.SetColorArray(name, values);
            }
        }
        public void     SetUniformFloat(string name, float value) {
            foreach (Material material in materials) {
                material.SetFloat(name, value);
            }
        }
        public void     SetUniformFloatArray(string name, float[] values) {
            foreach (Material material in materials) {
                material.SetFloatArray(name, values);
            }
        }
        public void     SetUniformInteger(string name, int value) {
            foreach (Material material in materials) {
                material.SetInteger(name, value);
            }
        }
        public void     SetUniformMatrix(string name, Matrix4x4 value) {
            foreach (Material material in materials) {
                material.SetMatrix(name, value);
            }
        }
        public void     SetUniformMatrixArray(string name, Matrix4x4[] values) {
            foreach (Material material in materials) {
                material.SetMatrixArray(name, values);
            }
        }
        public void     SetUniformVector(string name, Vector4 value) {
            foreach (Material material in materials) {
                material.SetVector(name, value);
            }
        }
        public void     SetUniformVectorArray(string name, Vector4[] values) {
            foreach (Material material in materials) {
                material.SetVectorArray(name, values);
            }
        }

        #endregion

        #region Visualization Methods
        /// <summary>
        /// Stores the mode first, so RequestGLB can reapply it after a reload. Mode 0 restores each
        /// renderer's original material from meshRendererToMaterialIndex. Modes 1 to 3 put one
        /// shared visualization material on all renderers, so colors are per object and not per
        /// renderer. Any other value is stored but changes nothing.
        /// </summary>
        public void SetVisualizationMode(int mode) {
            // Visualization mode manager (RalbeTorGLB/GLodVisualization)
            visualizationMode = mode;
            if(null == visualizationModeMaterial) {
                visualizationModeMaterial = new Material(Shader.Find("RalbeTorGLB/GLodVisualization"));
                if(0 != objectId && 1 != objectId)
                    visualizationModeMaterial.SetInt("objectId", objectId);
                if("" != replacementShaderRenderType)
                    visualizationModeMaterial.SetOverrideTag("RenderType", replacementShaderRenderType);
            }
            switch (mode) {
                case (0): {     // Using original materials of the GLB object
                    foreach (KeyValuePair<MeshRenderer, int> pair in meshRendererToMaterialIndex) {
                        // -1 marks primitives without a glTF material, which originally received
                        // defaultMaterial.
                        if (-1 == pair.Value) {
                            pair.Key.material = defaultMaterial;
                        } else {
                            pair.Key.material = materials[pair.Value];                       
                        }
                    }
                    break;
                }
                case (1): {     // Replace material with a white shader
                    // Mode 1 disables the node keyword, so the shader runs without the per-node
                    // color.
                    visualizationModeMaterial.DisableKeyword("RalbeTorGLB_NODE");
                    foreach (KeyValuePair<MeshRenderer, int> pair in meshRendererToMaterialIndex) {
                        pair.Key.material = visualizationModeMaterial;
                    }
                    break;
                }
                case (2): {     // Provide simulated random color per node
                    // Color is generated using the nodeId
                    Color iniColor  = GetRandomColor(nodeId);
                    visualizationModeMaterial.SetColor("_Color", iniColor);

                    visualizationModeMaterial.EnableKeyword("RalbeTorGLB_NODE");
                    foreach (KeyValuePair<MeshRenderer, int> pair in meshRendererToMaterialIndex) {
                        pair.Key.material = visualizationModeMaterial;
                    }
                    break;
                }
                case (3): {     // Use the object color
                    // Color 
                    visualizationModeMaterial.SetColor("_Color", objectColor);

                    // Same keyword as mode 2; only the color differs.
                    visualizationModeMaterial.EnableKeyword("RalbeTorGLB_NODE");
                    foreach (KeyValuePair<MeshRenderer, int> pair in meshRendererToMaterialIndex) {
                        pair.Key.material = visualizationModeMaterial;
                    }
                    break;
                }
                default: 
                    break;
            }
        }

        Color GetRandomColor(int id) {
            // Seeds System.Random with the nodeId field, so a given nodeId always yields the same
            // three components, each in [0, 1). The three-argument Color constructor sets alpha to
            // 1.
            System.Random random = new System.Random(nodeId);
            float r = (float)random.NextDouble();
            float g = (float)random.NextDouble();
            float b = (float)random.NextDouble();

            return new Color(r,g,b);
        }
        #endregion

        public Material[] GetMaterials () {
            // Returns the live array, so changes to its elements affect the renderers that use
            // these materials.
            return materials;
        }
    }

}
