/*
 * Serializer for Unity's Vector3. The string form is JsonUtility text such as
 * {"x":1.0,"y":2.0,"z":3.0}. The JSON form uses the shared Newtonsoft serializer, and the binary
 * form uses the writer's own Vector3 methods.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelneMex {
    public class Vector3Serializer : ISerializer<Vector3> {
        public string ToString(Vector3 value) {
            return JsonUtility.ToJson(value);
        }

        public Vector3 FromString(string s) {
            return JsonUtility.FromJson<Vector3>(s);
        }

        public JToken ToJson(Vector3 value) {
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public Vector3 FromJson(JToken json) {
            return json.ToObject<Vector3>();
        }

        public void write(NetworkWriter writer, Vector3 v) {
            // Must stay paired with ReadVector3 so the byte layout matches.
            writer.WriteVector3(v);
        }

        public Vector3 read(NetworkReader reader) {
            return reader.ReadVector3();
        }

        public string GetTypeName() {
            // A fixed name, not typeof(T).Name, so list and range names read "List<Vector3>".
            return "Vector3";
        }
    }
}
