using System;
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxsaRa.GLoD
{
    /// <summary>
    /// C# version of the structure of a .glb
    /// </summary>
    [Serializable]
    public class GLBData
    {
        public GLBAsset asset; // holds the gltf schema version number and other bits of info 
        /// <summary>
        /// Index into scenes.
        /// </summary>
        public int scene; // main entry point
        public GLBScene[] scenes; // array of entry points
        public GLBNode[] nodes; // root of hierarchy
        public GLBMesh[] meshes; // collection of mesh attributes and primitive attributes
        public GLBAccessor[] accessors; // typed views into the bufferViews
        public GLBMaterial[] materials;
        public GLBTexture[] textures;
        public GLBImage[] images;
        public GLBSampler[] samplers;
        public GLBBufferView[] bufferViews; // subdivides the buffer
        public GLBBuffer[] buffers; // this is a reflection of the whole .bin

        /// <summary>
        /// These lists are initialised so they are empty rather than null when the JSON leaves them
        /// out.
        /// </summary>
        public List<string> extensionsRequired = new List<string>();
        public List<string> extensionsUsed = new List<string>(); // "Must be an array containing only unique strings." - types of extensions listed: https://github.com/KhronosGroup/glTF/tree/master/extensions
    }

    /// <summary>
    /// Structure for gltf glb asset
    /// </summary>
    [Serializable]
    public class GLBAsset
    {
        public string generator; // name of the tool that generated the file
        public string version; // glTF version number, VERSION#
    }
}
