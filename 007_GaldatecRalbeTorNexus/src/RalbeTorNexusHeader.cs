/*
 * Parses the fixed-size header at the start of a binary mesh stream into the public fields of a
 * MonoBehaviour. importHeader uses BinaryReader, which reads little-endian values, in a fixed
 * order: a magic word, the version, vertex and face counts, the attribute signature, node, patch
 * and texture counts, and then a bounding sphere. importSignature reads the vertex element, then
 * the face element, then a flags word. Each element is eight two-byte attribute records, and only
 * the first five are kept. The small classes above only hold these values, and they share the
 * lookup tables in Attribute.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Galdatec.RalbeTorNexus
{
    public class Sphere {
        public Vector3 center;
        public float radius;
    };
    public class Attribute {
        public byte type;
        public byte size;
        public int glType;
        public bool normalized;
        public int stride;
        /// <summary>
        /// Both tables are indexed by the type byte, so a stored type above 8 makes importAttribute
        /// throw. The attrSizeMap entry is multiplied by size to give the stride.
        /// </summary>
        public static int[] attrGlMap = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
        public static int[] attrSizeMap = { 0, 1, 1, 2, 2, 4, 4, 4, 8 };
    };
    public class VertexAttributes {
        public Attribute position;
        public Attribute normal;
        public Attribute color;
        public Attribute texCoord;
        public Attribute data;
    };
    public class FaceAttributes {
        public Attribute index;
        public Attribute normal;
        public Attribute color;
        public Attribute texCoord;
        public Attribute data;
    };
    public class Signature {
        public VertexAttributes vertex;
        public FaceAttributes face;
        public uint flags;
    };

    public class RalbeTorNexusHeader : MonoBehaviour
    {
        public uint version;
        public ulong verticesCount;
        public ulong facesCount;
        public Signature signature;
        public uint nodesCount;
        public uint patchesCount;
        public uint texturesCount;
        /// <summary>
        /// Filled by importHeader and returned by getBoundingSphere in the mesh subclass.
        /// </summary>
        protected Sphere sphere;
        /// <summary>
        /// When false, importHeader skips the check of the version against the counts.
        /// </summary>
        public bool useSignature = true;

        public bool importHeader(Stream streamData) {
            BinaryReader r = new BinaryReader(streamData);

            uint magic = r.ReadUInt32();
            // Any other first word stops parsing before any other field is assigned.
            if (magic != 0x4E787320u) {
                Debug.LogError("RalbeTorNexusHeader: importHeader ERROR Not a nexus file, magic: " + magic);
                return false;
            }

            this.version = r.ReadUInt32();
            this.verticesCount = r.ReadUInt64();
            this.facesCount = r.ReadUInt64();
            this.signature = importSignature(r);
            this.nodesCount = r.ReadUInt32();
            this.patchesCount = r.ReadUInt32();
            this.texturesCount = r.ReadUInt32();
            this.sphere = new Sphere();
            this.sphere.center = new Vector3();
            this.sphere.center[0] = r.ReadSingle();
            this.sphere.center[1] = r.ReadSingle();
            this.sphere.center[2] = r.ReadSingle();
            this.sphere.radius = r.ReadSingle();

            // The version must equal nodes plus textures plus twice the patches, computed in
            // wrapping uint arithmetic. For example, 10 nodes, 10 textures and 20 patches give 10
            // + 10 + 40 = 60.
            uint check = this.nodesCount + this.texturesCount + this.patchesCount * 2;
            if (this.version != check && this.useSignature) {
                Debug.LogError("RalbeTorNexusHeader ERROR - signature not valid");
                return false;
            }
            return true;// valid
        }

        Attribute importAttribute(BinaryReader r) {
            Attribute attr = new Attribute();
            attr.type = r.ReadByte();
            attr.size = r.ReadByte();
            attr.glType = Attribute.attrGlMap[attr.type];
            // Only types 0 to 6 are flagged as normalized.
            attr.normalized = attr.type < 7;
            // For example, type 5 with size 3 gives a stride of 4 * 3 = 12 bytes.
            attr.stride = Attribute.attrSizeMap[attr.type] * attr.size;
            // A zero size marks the attribute as absent. Its two bytes are still consumed, so the
            // reader stays aligned for the next record.
            if (attr.size == 0) return null;
            return attr;
        }
        Attribute[] importElement(BinaryReader r) {
            // Eight records of two bytes each make 16 bytes per element. Callers use only slots 0
            // to 4, and the remaining slots just advance the reader.
            Attribute[] res = new Attribute[8];
            for (int i = 0; i < 8; i++) {
                res[i] = importAttribute(r);
            }
            return res;
        }
        VertexAttributes importVertex(BinaryReader r) {
            Attribute[] attributes = importElement(r);
            Attribute color = attributes[2];
            if (color != null)
            {
                // The color type is forced to 2 whatever was stored. The stride and normalized
                // flag keep the values computed from the stored type.
                color.type = 2;
                color.glType = Attribute.attrGlMap[2];
            }
            return new VertexAttributes() { 
                position = attributes[0],
                normal = attributes[1],
                color = attributes[2],
                texCoord = attributes[3],
                data = attributes[4]
            };
        }
        FaceAttributes importFace(BinaryReader r)
        {
            Attribute[] attributes = importElement(r);
            Attribute color = attributes[2];
            if (color != null)
            {
                color.type = 2;
                color.glType = Attribute.attrGlMap[2];
            }
            return new FaceAttributes()
            {
                index = attributes[0],
                normal = attributes[1],
                color = attributes[2],
                texCoord = attributes[3],
                data = attributes[4]
            };
        }
        /// <summary>
        /// The object initializer runs in written order, so vertex, face and flags are read in file
        /// order: 16 + 16 + 4 = 36 bytes. That fills the header to 88 bytes, where the index
        /// begins.
        /// </summary>
        Signature importSignature(BinaryReader r) {
            return new Signature() { 
                vertex = importVertex(r),
                face = importFace(r),
                flags = r.ReadUInt32()
            };
        }
    }
}
