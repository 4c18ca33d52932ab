/*
 * Identity serializer for strings. Its string form is the value itself, and its binary form goes
 * through the writer's and reader's string methods.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelneMex {
    public class StringSerializer : ISerializer<string> {
        public string ToString(string value) {
            // Null passes through unchanged.
            return value;
        }

        public string FromString(string s) {
            return s;
        }

        public JToken ToJson(string value) {
            // A null string becomes a null JToken, not a JSON null value.
            if (value == null) return null;
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public string FromJson(JToken json) {
            return json.Value<string>();
        }

        public void write(NetworkWriter writer, string value) {
            writer.WriteString(value);
        }

        public string read(NetworkReader reader) {
            // Must match writer.WriteString in write so both ends agree on the encoding.
            return reader.ReadString(false);
        }

        public string GetTypeName() {
            return "String";
        }
    }
}
