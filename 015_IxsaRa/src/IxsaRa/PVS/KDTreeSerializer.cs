/*
 * Converts KD trees and an ID cache to byte arrays and back with the .NET binary formatter, using
 * a fresh formatter and an in-memory stream for each call. Serializing writes the whole object
 * graph, so a tree's nested nodes and ID lists are stored with it.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace IxsaRa.PVS
{
    /*
    * This serializer class turns a KDTree into a binary file format, which can be sent to IxsaRa clients.
    */
    public class KDTreeSerializer
    {
        public static byte[] Serialize(KDTree tree)
        {
            BinaryFormatter bf = new BinaryFormatter();

            using (MemoryStream ms = new MemoryStream())
            {
                bf.Serialize(ms, tree);
                return ms.ToArray();
            }
        }

        public static KDTree Deserialize(byte[] data)
        {
            BinaryFormatter bf = new BinaryFormatter();

            using (MemoryStream ms = new MemoryStream(data))
            {
                object obj = bf.Deserialize(ms);

                // The "as" cast yields null instead of throwing when the bytes hold an object of
                // another type, so callers must check the result; malformed bytes make Deserialize
                // itself throw.
                return obj as KDTree;
            }
        }

        public static byte[] SerializeC(CKDTree tree)
        {
            BinaryFormatter bf = new BinaryFormatter();

            using (MemoryStream ms = new MemoryStream())
            {
                bf.Serialize(ms, tree);
                return ms.ToArray();
            }
        }

        public static CKDTree DeserializeC(byte[] data)
        {
            BinaryFormatter bf = new BinaryFormatter();

            using (MemoryStream ms = new MemoryStream(data))
            {
                object obj = bf.Deserialize(ms);

                return obj as CKDTree;
            }
        }

        /// <summary>
        /// The dictionary is written together with every ID list it holds.
        /// </summary>
        public static byte[] SerializeCache(Dictionary<long, List<ushort>> cache)
        {
            BinaryFormatter bf = new BinaryFormatter();

            using (MemoryStream ms = new MemoryStream())
            {
                bf.Serialize(ms, cache);
                return ms.ToArray();
            }
        }

        public static Dictionary<long, List<ushort>> DeserializeCache(byte[] data)
        {
            BinaryFormatter bf = new BinaryFormatter();

            using (MemoryStream ms = new MemoryStream(data))
            {
                object obj = bf.Deserialize(ms);

                return obj as Dictionary<long, List<ushort>>;
            }
        }
    }
}
