using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// Unlike `BasicJsonSerializer`, when inherited from, the inheriting class can override the `write` and `read` functions for custom serialization/deserialization logic.
    /// </summary>
    public abstract class AbstractJsonSerializer<T> : ISerializer<T> {
        public abstract void write(NetworkWriter writer, T value);
        public abstract T read(NetworkReader reader);

        public string ToString(T value) {
            return JsonUtility.ToJson(value);
        }

        public T FromString(string s) {
            return JsonUtility.FromJson<T>(s);
        }

        public JToken ToJson(T value) {
            if (value == null) return null;
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public T FromJson(JToken json) {
            // Unlike BasicJsonSerializer this throws on bad JSON instead of returning default.
            return json.ToObject<T>();
        }

        public string GetTypeName() {
            return typeof(T).Name;
        }
    }
}
