using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.GLoD
{
    [Serializable]
    public class GLBScene
    {
        /// <summary>
        /// Root node indices of one scene in the glTF node list.
        /// </summary>
        public int[] nodes;
    }

    [Serializable]
    public class GLBNode
    {
        /// <summary>
        /// Index fields use -1 as the default, and GetAttributeIndex also treats -1 as "nothing
        /// referenced".
        /// </summary>
        public int[] children = { -1 };
        public float[] matrix = new float[1];
        public float[] translation = new float[1];
        public float[] rotation = new float[1];
        public float[] scale = new float[1];
        public int mesh = -1;
        public string name = "";
    }

    [Serializable]
    public class GLBMesh
    {
        public GLBPrimitive[] primitives;
        public string name;
    }

    [Serializable]
    public class GLBAttribute
    {
        /// <summary>
        /// Each field holds an accessor index under its glTF attribute name; -1 means the primitive
        /// has no such attribute.
        /// </summary>
        public int NORMAL = -1;
        public int POSITION = -1;
        public int TANGENT = -1;
        public int TEXCOORD_0 = -1;
        public int TEXCOORD_1 = -1;
        public int COLOR_0 = -1;
    }

    [Serializable]
    public class GLBPrimitive
    {
        public GLBAttribute attributes;
        public int indices = -1;
        public int mode = 4; // 4=triangles (gltf constant)
        public int material = -1;

        /// <summary>
        /// Maps a glTF attribute name to the matching field with a switch. A name not listed here
        /// returns -1 without touching attributes, while a listed name reads attributes and so
        /// needs it to be non-null. For example, "TEXCOORD_0" returns attributes.TEXCOORD_0, and
        /// "JOINTS_0" returns -1.
        /// </summary>
        public int GetAttributeIndex(string name)
        {
            int attributeIndex = -1;
            switch (name)
            {
                case "NORMAL":
                    attributeIndex = attributes.NORMAL;
                    break;
                case "POSITION":
                    attributeIndex = attributes.POSITION;
                    break;
                case "TANGENT":
                    attributeIndex = attributes.TANGENT;
                    break;
                case "TEXCOORD_0":
                    attributeIndex = attributes.TEXCOORD_0;
                    break;
                case "TEXCOORD_1":
                    attributeIndex = attributes.TEXCOORD_1;
                    break;
                case "COLOR_0":
                    attributeIndex = attributes.COLOR_0;
                    break;
                default:
                    break;
            }

            return attributeIndex;
        }
    }

    [Serializable]
    public class GLBAccessor
    {
        public int bufferView;
        public int byteOffset;
        public int componentType;
        public int count;

        public float[] max;
        public float[] min;
        public string type;
    }

    [Serializable]
    public class GLBMaterial
    {
        public string name;
        /// <summary>
        /// These defaults match the glTF defaults for a material that leaves alphaMode and
        /// alphaCutoff out.
        /// </summary>
        public string alphaMode = "OPAQUE";
        public float alphaCutoff = 0.5f;
        public bool doubleSided;
        public GLBMaterialExtensions extensions;
        public float[] emissiveFactor = new float[3];
        public GLBPBRMetallicRoughness pbrMetallicRoughness;

        public GLBNormalTextureInfo normalTexture;
        public GLBOcclusionTextureTextureInfo occlusionTexture;
        public GLBTextureInfo emissiveTexture;
    }

    [Serializable]
    public class GLBPBRMetallicRoughness
    {
        public GLBTextureInfo baseColorTexture;
        public GLBTextureInfo metallicRoughnessTexture;
        public float metallicFactor = 1f;
        public float roughnessFactor = 1f;
        public float[] baseColorFactor = { 1f, 1f, 1f, 1f };
    }

    [Serializable]
    public class GLBMaterialExtensions
    {
        public GLBKHRMaterialsUnlit KHR_materials_unlit;
        public GLBPBRKHRSpecularGlossiness KHR_materials_pbrSpecularGlossiness;
        public GLBKHRMaterialsTransmission KHR_materials_transmission;
    }

    [Serializable]
    public class GLBKHRMaterialsTransmission
    {
        public float transmissionFactor;
        public GLBTextureInfo transmissionTexture;
    }

    [Serializable]
    public class GLBPBRKHRSpecularGlossiness
    {
        public GLBTextureInfo diffuseTexture;
        public GLBTextureInfo specularGlossinessTexture;

        public float[] diffuseFactor = { 1f, 1f, 1f, 1f };
        public float[] specularFactor = { 1f, 1f, 1f };
        public float glossinessFactor = 1f;
    }

    [Serializable]
    public class GLBKHRTextureTransform
    {
        public float rotation;
        public float[] offset = { 0f, 0f };
        public float[] scale = { 1f, 1f };
    }

    [Serializable]
    public class GLBTextureExtensions
    {
        public GLBKHRTextureTransform KHR_texture_transform;
    }

    [Serializable]
    public class GLBKHRMaterialsUnlit
    {
    }

    [Serializable]
    public class GLBTextureInfo
    {
        /// <summary>
        /// -1 means no texture is referenced; texCoord 0 selects the TEXCOORD_0 set.
        /// </summary>
        public int index = -1;
        public int texCoord;
        public float scale = 1f;
    }

    [Serializable]
    public class GLBNormalTextureInfo
    {
        public int index = -1;
        public int texCoord;
        public float scale = 1f;
    }

    [Serializable]
    public class GLBOcclusionTextureTextureInfo
    {
        public int index = -1;
        public int texCoord;
        /// <summary>
        /// Occlusion uses strength where the other texture infos use scale.
        /// </summary>
        public float strength = 1f;
    }

    [Serializable]
    public class GLBTexture
    {
        public int sampler;
        public int source;
    }

    [Serializable]
    public class GLBImage
    {
        public int bufferView;
        public string mimeType;
    }

    [Serializable]
    public class GLBSampler
    {
        public int magFilter;
        public int minFilter;
        public int wrapS;
        public int wrapT;
    }


    [Serializable]
    public class GLBBufferView
    {
        public int buffer;
        public int byteOffset;
        public int byteLength;
        /// <summary>
        /// An int defaults to 0 when the stride is absent.
        /// </summary>
        public int byteStride;
        public int target;
    }

    [Serializable]
    public class GLBBuffer
    {
        public int byteLength;
    }


/// <summary>
/// Keeps a pool of reusable Mesh objects and a running total of the GPU bytes recorded for them.
/// Meshes move from freeMeshes to usedMeshes through GetSlot and back through Free, while
/// gpuBytesUsed holds each mesh's last recorded size.
/// </summary>
public class GLBMeshManager : MonoBehaviour
{
    /// <summary>
    /// LIFO stack, so the most recently freed mesh is the next one handed out.
    /// </summary>
    private Stack<Mesh> freeMeshes = new Stack<Mesh>();
    private HashSet<Mesh> usedMeshes = new HashSet<Mesh>();
    /// <summary>
    /// Per-mesh byte sizes; gpuMemoryBytes is kept as the sum of these values.
    /// </summary>
    private Dictionary<Mesh, ulong> gpuBytesUsed = new Dictionary<Mesh, ulong>();

    /// <summary>
    /// Counter that AddSlot, GetSlot and Free keep in step with freeMeshes.Count.
    /// </summary>
    public int freeSlots = 0;
    public ulong gpuMemoryBytes = 0;

    void Awake()
    {
    }

    /// <summary>
    /// The size recorded for a fresh, empty slot, which is 0, so AddSlot leaves gpuMemoryBytes
    /// unchanged.
    /// </summary>
    public ulong EmptyGPUSlotSize() => 0;

    /// <summary>
    /// Grows the pool by one empty mesh, which is what later lets Register and Free find that mesh
    /// in gpuBytesUsed.
    /// </summary>
    public void AddSlot()
    {
        var newMesh = new Mesh();
        freeMeshes.Push(newMesh);

        var meshBytes = EmptyGPUSlotSize();
        gpuBytesUsed.Add(newMesh, meshBytes);
        gpuMemoryBytes += meshBytes;
        freeSlots += 1;
    }

    public bool HasSlot()
    {
        return freeMeshes.Count > 0;
    }

    /// <summary>
    /// Returns null when the pool is empty rather than creating a mesh, so callers check HasSlot or
    /// the result.
    /// </summary>
    public Mesh GetSlot()
    {
        Mesh newMesh = null;
        if (freeMeshes.Count > 0)
        {
            newMesh = freeMeshes.Pop();
            usedMeshes.Add(newMesh);
            freeSlots -= 1;
        }

        return newMesh;
    }

    /// <summary>
    /// Replaces the mesh's recorded size and moves the total by the difference. For example, with a
    /// total of 1500 and a previous size of 1000, registering 400 gives 1500 + 400 − 1000 = 900.
    /// </summary>
    public void Register(Mesh mesh, ulong bytes)
    {
        // Throws KeyNotFoundException for a mesh not created by AddSlot, or one that was free
        // when Cleanup destroyed it.
        var previousSize = gpuBytesUsed[mesh];
        var meshBytes = bytes;
        gpuBytesUsed[mesh] = meshBytes;
        // Adding before subtracting keeps the unsigned total from dropping below zero part-way,
        // since the total already includes previousSize.
        gpuMemoryBytes += meshBytes;
        gpuMemoryBytes -= previousSize;
    }

    /// <summary>
    /// Returns a mesh to the pool: its data arrays are cleared, its recorded bytes drop to 0, and
    /// it becomes the next mesh GetSlot hands out.
    /// </summary>
    public void Free(Mesh mesh)
    {
        usedMeshes.Remove(mesh);
        // Triangles are cleared first so no index refers past a shrinking vertex array.
        mesh.triangles = null;
        mesh.vertices = null;
        mesh.normals = null;
        mesh.uv = null;
        mesh.tangents = null;
        // Recording 0 subtracts the mesh's previous size from gpuMemoryBytes.
        Register(mesh, 0);

        freeMeshes.Push(mesh);
        freeSlots += 1;
    }

    public void Cleanup()
    {
        // Only free meshes are destroyed; meshes still handed out stay alive and
        // keep their gpuBytesUsed entries, and freeSlots and gpuMemoryBytes are not reset.
        foreach (var mesh in freeMeshes)
        {
            Destroy(mesh);
            gpuBytesUsed.Remove(mesh);
        }

        // Emptying the stack after the loop keeps destroyed meshes from being handed out again by
        // GetSlot.
        freeMeshes.Clear();
    }
}
}
