using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.GLoD
{
    /// <summary>
    /// Settings of one GLoD object or of one of its GLB nodes: where the node's data lives, how it is
    /// turned into GameObjects and materials, and the footprints the traverser budgets with.
    /// A node's config is shared by reference between GLoDObject.nodes and its GLBObject, so a warm-up
    /// load fills the footprints the traverser reads.
    /// </summary>
    [Serializable]
    public class GLoDConfig
    {
        /// <summary>
        /// Material values forced onto every material of the node after parsing.
        /// </summary>
        [Serializable]
        public class MaterialConfig
        {
            public float? _Metallic;
            public float? _Roughness;
            public Color? _Color;
        }

        /// <summary>
        /// Material values for one named patch (renderer GameObject) of a loaded node.
        /// </summary>
        [Serializable]
        public class MaterialOverrideSettings
        {
            public string patchName = "";
            public float? metallicFactor;
            public float? roughnessFactor;
            public Vector4? baseColorFactor;
        }

        // Source
        public string url = "";
        public string guuid = "";
        public string fixtureId = "";
        public ulong offset = 0;
        public ulong size = 0;

        // GameObject creation
        public string layer = "";
        public bool flattenHierarchy = false;
        public bool generateCollider = false;

        // Materials and textures
        public string overrideShader = "";
        public bool skipGammaCorrection = false;
        public bool useTrilinearFiltering = false;
        public bool asyncTextureUpload = false;
        public bool asyncInterleaved = false;
        public int asyncSliceSize = 1024;
        public bool asyncAutoCalibrate = false;
        public bool enableTexturePooling = false;
        public MaterialConfig materialConfig = null;
        public List<MaterialOverrideSettings> materialOverrideSettings = new List<MaterialOverrideSettings>();

        // Level of detail
        public Vector3 bboxCenter = Vector3.zero;
        public Vector3 bboxSize = Vector3.zero;
        public bool useNewErrorMetric = false;
        public float errorThreshold = 1.0f;

        // Footprints (filled by the description or by a warm-up load)
        public uint triangleCount = 0;
        public ulong memoryFootprint = 0;
        public ulong textureMemoryFootprint = 0;
        public ulong meshMemoryFootprint = 0;

        /// <summary>
        /// A separate copy, so a node can start from its object's settings without sharing them.
        /// </summary>
        public GLoDConfig Clone()
        {
            GLoDConfig copy = (GLoDConfig)MemberwiseClone();
            copy.materialOverrideSettings = new List<MaterialOverrideSettings>(materialOverrideSettings);
            return copy;
        }
    }
}
