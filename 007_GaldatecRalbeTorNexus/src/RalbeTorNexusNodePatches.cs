/*
 * Builds and renders a Unity mesh from the geometry held by one RalbeTorNexusCache.NexusNode, then
 * splits its index buffer into one submesh per patch range. SetupFast must run first. It adds the
 * MeshRenderer and MeshFilter, picks or copies the material, and uploads vertex and 16-bit index
 * data, either as one interleaved stream or as separate per-attribute streams. It then records the
 * uploaded size on the node, calls the node's freeCPU and finally calls ConfigureFast.
 * ConfigureFast can be called again when the patch set changes, and it rebuilds submeshes and
 * materials only if the set differs. SetMaterial swaps in a copied material for every submesh, and
 * CleanUp destroys the mesh and, unless the material was shared, the material objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;


namespace Galdatec.RalbeTorNexus
{
    public class RalbeTorNexusNodePatches : MonoBehaviour
    {
        /// <summary>
        /// Written into the material's "objectId" property only when nonzero, so 0 leaves the
        /// material's own value; SetMaterial also uses it to decide whether to override the
        /// RenderType tag.
        /// </summary>
        public int objectId = 0;

        /// <summary>
        /// When set and the node has a texture, SetupFast also binds the node's specular texture
        /// and passes the shader a flag for the active color space.
        /// </summary>
        public bool usePBR = false;
        /// <summary>
        /// Shadow-only mode skips the textures and forces ShadowsOnly casting, and in the
        /// non-interleaved path it uploads positions alone; castShadow and receiveShadow are then
        /// ignored.
        /// </summary>
        public bool onlyShadow = false;
        /// <summary>
        /// Chooses vbo_floatuvs with Float32 texcoords over vbo_uvs with UNorm16 texcoords; only
        /// the non-interleaved upload reads it.
        /// </summary>
        public bool useFloatUVs = false;

        /// <summary>
        /// Must be assigned before SetupFast, which reads its counts, buffers, textures and bounds
        /// and afterwards writes gpuGeometrySizeBytes back into it.
        /// </summary>
        public RalbeTorNexusCache.NexusNode nexusNode;
        /// <summary>
        /// Ranges from the last rebuild in ConfigureFast; the caller's list itself is kept, so
        /// later changes to that list also change what the next comparison sees.
        /// </summary>
        List<PatchRange> patchRanges;
        /// <summary>
        /// Stored with the ranges; a change in this flag alone is enough to make ConfigureFast
        /// rebuild.
        /// </summary>
        public bool patchIsNode = false;
        /// <summary>
        /// False until the first ConfigureFast, which always rebuilds.
        /// </summary>
        bool isConfigured = false;
        MeshRenderer meshRenderer;
        MeshFilter meshFilter;
        Mesh mesh;
        /// <summary>
        /// Material given to every submesh slot, either the caller's own instance or a private copy
        /// depending on useSharedMaterial; SetMaterial replaces it.
        /// </summary>
        Material mat;
        /// <summary>
        /// Decides ownership at cleanup: when true the material belongs to the caller and CleanUp
        /// leaves it and its textures alone.
        /// </summary>
        bool useSharedMaterial;

        /// <summary>
        /// These three overrides use -1 as unset: SetupFast writes a value only when it is greater
        /// than -1, so metallic 0 is applied while -1 keeps the material's value, and only on a
        /// copied material.
        /// </summary>
        public float metallic = -1.0f;
        public float smoothness = -1.0f;
        public float emissive = -1.0f;
        /// <summary>
        /// Both shadow flags are read only when onlyShadow is false.
        /// </summary>
        public bool castShadow = true;
        public bool receiveShadow = true;

        /// <summary>
        /// A run of the index buffer: start is the first index and count the number of indices,
        /// which together become one triangle submesh.
        /// </summary>
        public struct PatchRange
        {
            public int start;
            public int count;
        }

        /// <summary>
        /// Null until SetupFast has added the renderer.
        /// </summary>
        public MeshRenderer GetMeshRenderer()
        {
            return meshRenderer;
        }

        /// <summary>
        /// The mesh is destroyed in every mode, since this component always creates it; with a
        /// shared material the method stops there, otherwise it also destroys the working material,
        /// the renderer's materials and their main textures.
        /// </summary>
        public void CleanUp(int debugVerbose)
        {
            // Logging here and in SetupFast happens only when debugVerbose is exactly 1.
            if (debugVerbose == 1) { UnityEngine.Debug.LogWarning("Cleanup!"); }

            Destroy(mesh);

            if (useSharedMaterial) { return; }

            Destroy(mat.mainTexture);
            Destroy(mat);
            foreach (Material m in meshRenderer.sharedMaterials)
            {
                Destroy(m.mainTexture);
                Destroy(m);
            }

        }

        /// <summary>
        /// Adds a MeshRenderer and a MeshFilter to the GameObject, so it expects neither to exist
        /// yet. useNormals and useTangents, with the node's hasTexture and hasColors flags, pick
        /// the vertex layout, interleaved picks one combined buffer over separate arrays, and prs
        /// and pis pass straight to ConfigureFast at the end.
        /// </summary>
        public void SetupFast(List<PatchRange> prs, bool pis, bool useNormals, bool useTangents, Material m , int debugVerbose, bool shareMaterial = false, bool interleaved = false)
        {
            meshRenderer = gameObject.AddComponent<MeshRenderer>();

            useSharedMaterial = shareMaterial;
            // A shared material is used as is, so objectId and the overrides are not applied to
            // it, while the texture assignments below do change that shared instance.
            if (shareMaterial)
            {
                mat = m;
            }
            else
            {
                mat = new Material(m);
                if (objectId != 0) { mat.SetInt("objectId", objectId); }
                if (metallic > -1.0f) { mat.SetFloat("_Metallic", metallic); }
                if (smoothness > -1.0f) { mat.SetFloat("_Smoothness", smoothness); }
                if (emissive > -1.0f) { mat.SetFloat("_Emissive", emissive); }
            }

            // Shadow-only renderers never get textures, as nothing of their surface is drawn.
            if (nexusNode.hasTexture && !onlyShadow)
            {
                mat.mainTexture = nexusNode.texture;
                if (debugVerbose == 1) { UnityEngine.Debug.LogWarning("NexusNodePatches: nexusNode.texture.mipmapCount " + nexusNode.texture.mipmapCount.ToString()); }

                if (usePBR)
                {
                    if (debugVerbose == 1) { UnityEngine.Debug.LogWarning("NexusNodePatches: nexusNode.textureSpecular.mipmapCount " + nexusNode.textureSpecular.mipmapCount.ToString()); }
                    mat.SetTexture("_MetallicSpecularTransparencyMap", nexusNode.textureSpecular);
                    // The shader receives 1 in linear color space and 0 otherwise.
                    if (QualitySettings.activeColorSpace == ColorSpace.Linear)
                    {
                        mat.SetInt("isColorSpaceLinear", 1);
                    }
                    else
                    {
                        mat.SetInt("isColorSpaceLinear", 0);
                    }
                }

            }

            // Shadow-only renderers still cast shadows without being drawn; otherwise the two
            // public flags decide casting and receiving.
            if (onlyShadow)
            {
                meshRenderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
            else
            {
                meshRenderer.shadowCastingMode = castShadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
                meshRenderer.receiveShadows = receiveShadow;
            }

            meshFilter = gameObject.AddComponent<MeshFilter>();
            // Each SetupFast builds a fresh mesh owned by this component; CleanUp destroys it.
            mesh = new Mesh();
            meshFilter.mesh = mesh;

            // These flags make Unity skip bounds recalculation and index validation, so the data
            // must be correct as given and the bounds are set by hand below.
            MeshUpdateFlags fastMeshSetting = MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices;
            // Three indices per triangle face, e.g. 500 faces give 1500 indices.
            int num_indices = nexusNode.num_faces * 3;
            // The interleaved vertexbuffer holds the packed vertices followed by the indices,
            // which fill its last num_indices*2 entries, two per 16-bit index.
            if (interleaved)
            {
                // All attributes share stream 0, so the descriptor order must match the packing in
                // vertexbuffer; this branch expects position, normal, tangent and then uv for each
                // vertex.
                if (nexusNode.hasTexture && useNormals  && useTangents)
                {
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4),
                        new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2)
                    };
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    // Vertex data length is the CPU size minus the index tail, e.g. a size of
                    // 10600 with 300 indices leaves 10600 - 600 = 10000 for vertices.
                    mesh.SetVertexBufferData(nexusNode.vertexbuffer, 0, 0, (int)nexusNode.cpuGeometrySizeBytes - num_indices*2, 0, fastMeshSetting);
                    // The whole buffer, vertices and indices, goes to the GPU, so the GPU size
                    // equals the CPU size and no index bytes are added later.
                    nexusNode.gpuGeometrySizeBytes = nexusNode.cpuGeometrySizeBytes;
                }
                else if (nexusNode.hasTexture && useNormals)
                {
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2)
                    };
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    mesh.SetVertexBufferData(nexusNode.vertexbuffer, 0, 0, (int)nexusNode.cpuGeometrySizeBytes - num_indices*2, 0, fastMeshSetting);
                    nexusNode.gpuGeometrySizeBytes = nexusNode.cpuGeometrySizeBytes;
                }
                else if (nexusNode.hasColors && useNormals)
                {
                    // Colors are four unsigned bytes per vertex, read as 0..1 through UNorm8.
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4),
                    };
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    mesh.SetVertexBufferData(nexusNode.vertexbuffer, 0, 0, (int)nexusNode.cpuGeometrySizeBytes - num_indices*2, 0, fastMeshSetting);
                    nexusNode.gpuGeometrySizeBytes = nexusNode.cpuGeometrySizeBytes;
                }
                else
                {
                    // float positions, then float normals, float uvs or byte colors where the node uses them
                    var memLayout = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
                    // Reached when normals are off, or when the node has neither texture nor
                    // colors; a texture is chosen over colors.
                    if (useNormals) memLayout.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
                    if (nexusNode.hasTexture) memLayout.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2));
                    else if (nexusNode.hasColors) memLayout.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4));
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout.ToArray());
                    mesh.SetVertexBufferData(nexusNode.vertexbuffer, 0, 0, (int)nexusNode.cpuGeometrySizeBytes - num_indices*2, 0, fastMeshSetting);
                    nexusNode.gpuGeometrySizeBytes = nexusNode.cpuGeometrySizeBytes;
                }
            }
            
            // Each attribute lives in its own stream, numbered by the last descriptor argument,
            // and is uploaded separately; counts are in array elements, e.g. three floats per
            // position.
            if (!interleaved)
            {
                // Positions alone suffice for shadows, so the node's other arrays are not read in
                // this mode.
                if (onlyShadow)
                {
                    // float positions
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3)
                    };
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    mesh.SetVertexBufferData(nexusNode.vbo_postions, 0, 0, nexusNode.num_vertices * 3, 0, fastMeshSetting);
                    nexusNode.gpuGeometrySizeBytes = (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
                }
                else if (nexusNode.hasTexture && useNormals && useTangents)
                {
                    // float positions, float uvs, float normals, float tangents
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.TexCoord0, 
                            useFloatUVs ? VertexAttributeFormat.Float32 : VertexAttributeFormat.UNorm16, 2, 1),
                        new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 2),
                        new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, 3)
                    };
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    mesh.SetVertexBufferData(nexusNode.vbo_postions, 0, 0, nexusNode.num_vertices * 3, 0, fastMeshSetting);
                    // The array must match the format in the layout: Float32 takes two floats per
                    // vertex from vbo_floatuvs, UNorm16 two 16-bit values from vbo_uvs.
                    if (useFloatUVs){ mesh.SetVertexBufferData(nexusNode.vbo_floatuvs, 0, 0, nexusNode.num_vertices * 2, 1, fastMeshSetting); }
                    else { mesh.SetVertexBufferData(nexusNode.vbo_uvs, 0, 0, nexusNode.num_vertices * 2, 1, fastMeshSetting); }
                    mesh.SetVertexBufferData(nexusNode.vbo_normals, 0, 0, nexusNode.num_vertices * 3, 2, fastMeshSetting);
                    mesh.SetVertexBufferData(nexusNode.vbo_tangents, 0, 0, nexusNode.num_vertices * 4, 3, fastMeshSetting);
					// Worked size for 1000 vertices with UNorm16 uvs: 12000 + 4000 + 12000 + 16000
					// = 44000 bytes before the index bytes are added below.
					nexusNode.gpuGeometrySizeBytes = (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
					nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 2 *(useFloatUVs ? 4 : 2)); // 8 or 4 // 8-bytes float 2 or 4-bytes ushort 2
					nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
					nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 4 * 4); // 16 // 16-bytes float 4
                }
                else if (nexusNode.hasTexture && useNormals)
                {
                    // float positions, float uvs, float normals
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.TexCoord0,
                            useFloatUVs ? VertexAttributeFormat.Float32 : VertexAttributeFormat.UNorm16, 2, 1),
                        new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 2),
                    };
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    mesh.SetVertexBufferData(nexusNode.vbo_postions, 0, 0, nexusNode.num_vertices * 3, 0, fastMeshSetting);
                    if (useFloatUVs) { mesh.SetVertexBufferData(nexusNode.vbo_floatuvs, 0, 0, nexusNode.num_vertices * 2, 1, fastMeshSetting); }
                    else { mesh.SetVertexBufferData(nexusNode.vbo_uvs, 0, 0, nexusNode.num_vertices * 2, 1, fastMeshSetting); }
                    mesh.SetVertexBufferData(nexusNode.vbo_normals, 0, 0, nexusNode.num_vertices * 3, 2, fastMeshSetting);
					nexusNode.gpuGeometrySizeBytes = (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
					nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 2 *(useFloatUVs ? 4 : 2)); // 8 or 4 // 8-bytes float 2 or 4-bytes ushort 2
					nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
                }
                else if (nexusNode.hasTexture && !useNormals)
                {
                    // float positions, float uvs
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.TexCoord0,
                            useFloatUVs ? VertexAttributeFormat.Float32 : VertexAttributeFormat.UNorm16, 2, 1)
                    };
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    mesh.SetVertexBufferData(nexusNode.vbo_postions, 0, 0, nexusNode.num_vertices * 3, 0, fastMeshSetting);
                    if (useFloatUVs) { mesh.SetVertexBufferData(nexusNode.vbo_floatuvs, 0, 0, nexusNode.num_vertices * 2, 1, fastMeshSetting); }
                    else { mesh.SetVertexBufferData(nexusNode.vbo_uvs, 0, 0, nexusNode.num_vertices * 2, 1, fastMeshSetting); }
					nexusNode.gpuGeometrySizeBytes = (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
					nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 2 *(useFloatUVs ? 4 : 2)); // 8 or 4 // 8-bytes float 2 or 4-bytes ushort 2
                }
                else if (nexusNode.hasColors && !useNormals)
                {
                    // float positions, byte colors
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, 1)
                    };
                    // Positions go to stream 0 and colors to stream 1, so 1000 vertices add 4000
                    // color bytes to the 12000 of positions.
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    mesh.SetVertexBufferData(nexusNode.vbo_postions, 0, 0, nexusNode.num_vertices * 3, 0, fastMeshSetting);
                    mesh.SetVertexBufferData(nexusNode.vbo_colors, 0, 0, nexusNode.num_vertices * 4, 1, fastMeshSetting);
                    nexusNode.gpuGeometrySizeBytes = (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
                    nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 4); // 4 // 1-byte uint8 4
                }
                else if (nexusNode.hasColors && useNormals)
                {
                    // float positions, float normals, byte colors
                    var memLayout = new[] {
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                        new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1),
                        new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, 2)
                    };
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout);
                    mesh.SetVertexBufferData(nexusNode.vbo_postions, 0, 0, nexusNode.num_vertices * 3, 0, fastMeshSetting);
                    mesh.SetVertexBufferData(nexusNode.vbo_normals, 0, 0, nexusNode.num_vertices * 3, 1, fastMeshSetting);
                    mesh.SetVertexBufferData(nexusNode.vbo_colors, 0, 0, nexusNode.num_vertices * 4, 2, fastMeshSetting);
                    nexusNode.gpuGeometrySizeBytes = (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
                    nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 3 * 4); // 12 // 12-bytes float 3
                    nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_vertices * 4); // 4 // 1-byte uint8 4
                }
                else
                {
                    // float positions, and float normals where the node uses them
                    var memLayout = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
                    // Normals, when present, take stream 1 directly after positions.
                    if (useNormals) memLayout.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1));
                    mesh.SetVertexBufferParams(nexusNode.num_vertices, memLayout.ToArray());
                    mesh.SetVertexBufferData(nexusNode.vbo_postions, 0, 0, nexusNode.num_vertices * 3, 0, fastMeshSetting);
                    if (useNormals) mesh.SetVertexBufferData(nexusNode.vbo_normals, 0, 0, nexusNode.num_vertices * 3, 1, fastMeshSetting);
                    // For example, 1000 vertices give 12000 bytes with positions only and 24000
                    // with normals.
                    nexusNode.gpuGeometrySizeBytes = (ulong)(nexusNode.num_vertices * 3 * 4 * (useNormals ? 2 : 1)); // 12 or 24 // 12-bytes float 3 each
                }
            }

            // Both paths use UInt16 indices, so a node can address vertices 0 to 65535 at most.
            if (interleaved)
            {
                mesh.SetIndexBufferParams(num_indices, IndexFormat.UInt16);
                // Reads the index tail from the same buffer, starting where the vertex data ended.
                mesh.SetIndexBufferData(nexusNode.vertexbuffer, (int)nexusNode.cpuGeometrySizeBytes - num_indices*2, 0, num_indices*2, fastMeshSetting);
            }
            else
            {
                mesh.SetIndexBufferParams(num_indices, IndexFormat.UInt16);
                mesh.SetIndexBufferData(nexusNode.ibo_indices, 0, 0, num_indices, fastMeshSetting);
                // Separate indices are counted here at 2 bytes each, e.g. 500 faces add 1500 * 2 =
                // 3000 bytes.
                nexusNode.gpuGeometrySizeBytes += (ulong)(nexusNode.num_faces * 3 * 2); // 6 // 2-bytes uint16 3
            }


            // Needed because DontRecalculateBounds leaves the mesh with no bounds derived from its
            // vertices.
            mesh.bounds = nexusNode.bounds;
            // Comes only after every upload above, since each one reads the node's arrays;
            // gpuGeometrySizeBytes is already final here.
            nexusNode.freeCPU(debugVerbose);
            // Submeshes and materials are built last, once the index data they point into exist.
            ConfigureFast(prs, pis);
        }

        /// <summary>
        /// Returns true when it rebuilt the submeshes and material array, false when the flag and
        /// ranges already match. Order is ignored: the flag and the number of ranges must be equal,
        /// and each new range must equal some stored range in start and count.
        /// </summary>
        public bool ConfigureFast(List<PatchRange> prs, bool pis)
        {
            bool updatePatchs = !isConfigured;
        
            // A different flag or number of ranges decides at once without scanning.
            if(isConfigured && (pis != patchIsNode || prs.Count != patchRanges.Count))
            {
                updatePatchs = true;
            }
            else if(isConfigured)
            {
                // The nested scan is quadratic in the range count; e.g. new [(0,30),(30,60)]
                // against stored [(30,60),(0,30)] finds both and keeps the current setup.
                foreach(PatchRange pr in prs)
                {
                    bool match = false;
                    foreach (PatchRange pr2 in patchRanges)
                    {
                        if(pr.start == pr2.start && pr.count == pr2.count)
                        {
                            match = true;
                        }
                    }
                    if (!match)
                    {
                        updatePatchs = true;
                        break;
                    }
                }
            }

            // An empty list yields no submeshes and no materials.
            if (updatePatchs)
            {
                patchIsNode = pis;
                patchRanges = prs;
                SubMeshDescriptor[] smds = new SubMeshDescriptor[patchRanges.Count];

                uint index = 0;
                foreach (PatchRange pr in patchRanges)
                {
                    // Each range draws indices start to start+count-1, e.g. (30, 60) draws indices
                    // 30..89 as 20 triangles.
                    SubMeshDescriptor smd = new SubMeshDescriptor(pr.start, pr.count, MeshTopology.Triangles);
                    // Indices are used with no offset, as every patch shares the node's one vertex
                    // buffer.
                    smd.baseVertex = 0;
                    // Every submesh takes the whole node's bounds, as no per-patch bounds are
                    // computed.
                    smd.bounds = nexusNode.bounds;
                    smds[index++] = smd;
                }
                // Same flags as the uploads in SetupFast, so submesh changes are neither validated
                // nor trigger bounds recalculation.
                uint fastSetting = (uint)MeshUpdateFlags.DontNotifyMeshUsers | (uint)MeshUpdateFlags.DontRecalculateBounds | (uint)MeshUpdateFlags.DontValidateIndices;
                mesh.SetSubMeshes(smds, (MeshUpdateFlags)fastSetting);

                Material[] mats = new Material[patchRanges.Count];
                // Unity pairs materials with submeshes by position, so there is one slot per
                // range, each holding the same material.
                for (int i = 0; i < patchRanges.Count; ++i) { mats[i] = mat; }
                meshRenderer.sharedMaterials = mats;

                // From here on ConfigureFast rebuilds only when its input differs.
                isConfigured = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs the renderer and patchRanges set by SetupFast and ConfigureFast. Copies the given
        /// material with the node's texture, puts the copy in every submesh slot and keeps it as
        /// the working material so later rebuilds reuse it; the parameter mat hides the field,
        /// hence this.mat below.
        /// </summary>
        public void SetMaterial(Material mat, string replacementShaderRenderType)
        {
            Material newMat = new Material(mat);
            newMat.mainTexture = nexusNode.texture == null ? null : nexusNode.texture;
            // With a nonzero objectId the copy also gets the id and its RenderType tag is
            // overridden with replacementShaderRenderType, the tag Unity replacement shaders
            // select by; with 0 neither is set.
            if (objectId != 0) {
                newMat.SetInt("objectId", objectId);
                newMat.SetOverrideTag("RenderType", replacementShaderRenderType);
            }
            // The slot count follows the current patch ranges, matching the submesh count.
            Material[] mats = new Material[patchRanges.Count];
            for (int i = 0; i < patchRanges.Count; ++i) { mats[i] = newMat; }
            meshRenderer.sharedMaterials = mats;
            this.mat = newMat;
        }
    }
}
