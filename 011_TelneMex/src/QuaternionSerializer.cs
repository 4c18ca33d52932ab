/*
 * Serializer for Unity's Quaternion. The string form is JsonUtility text with x, y, z and w. The
 * JSON form uses the shared Newtonsoft serializer and its quaternion converter, and the binary
 * form uses the writer's own quaternion methods.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelneMex {
    public class QuaternionSerializer : ISerializer<Quaternion> {
        public string ToString(Quaternion value) {
            return JsonUtility.ToJson(value);
        }

        public Quaternion FromString(string s) {
            return JsonUtility.FromJson<Quaternion>(s);
        }

        public JToken ToJson(Quaternion value) {
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public Quaternion FromJson(JToken json) {
            // Unlike ToJson, this does not pass the shared serializer.
            return json.ToObject<Quaternion>();
        }

        public void write(NetworkWriter writer, Quaternion v) {
            // Must stay paired with ReadQuaternion in read so that both ends agree on the byte
            // layout.
            writer.WriteQuaternion(v);
        }

        public Quaternion read(NetworkReader reader) {
            return reader.ReadQuaternion();
        }

        public string GetTypeName() {
            return "Quaternion";
        }
    }
}
