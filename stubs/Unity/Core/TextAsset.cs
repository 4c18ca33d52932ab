// Stand-in for UnityEngine.TextAsset (Unity engine): the bytes of a text/binary file under Resources/.
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        byte[] data = new byte[0];

        public TextAsset() { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text); }
        internal TextAsset(byte[] bytes) { data = bytes; }

        public byte[] bytes => data;
        public string text => Encoding.UTF8.GetString(data);
    }
}
