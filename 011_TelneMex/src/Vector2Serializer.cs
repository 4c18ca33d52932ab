/*
 * Serializer for Unity's Vector2. The string form is JsonUtility text such as {"x":1.0,"y":2.0},
 * and the binary form is two floats.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelneMex {
    public class Vector2Serializer : ISerializer<Vector2> {
        public string ToString(Vector2 value) {
            return JsonUtility.ToJson(value);
        }

        public Vector2 FromString(string s) {
            return JsonUtility.FromJson<Vector2>(s);
        }

        public JToken ToJson(Vector2 value) {
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public Vector2 FromJson(JToken json) {
            // Depends on a converter that can read Vector2 JSON, as ToJson does.
            return json.ToObject<Vector2>();
        }

        public void write(NetworkWriter writer, Vector2 v) {
            // The order is x and then y, and read depends on that order.
            writer.WriteFloat(v.x);
            writer.WriteFloat(v.y);
        }

        public Vector2 read(NetworkReader reader) {
            // C# evaluates arguments from left to right, so the first float read becomes x.
            return new Vector2(reader.ReadFloat(), reader.ReadFloat());
        }

        public string GetTypeName() {
            return "Vector2";
        }
    }
}
