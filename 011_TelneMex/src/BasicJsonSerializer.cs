/*
 * Fallback ISerializer for any type that has no dedicated serializer. The string form and the
 * binary form both use Unity's JsonUtility text, and the JToken form uses Newtonsoft with the
 * shared settings, so the two JSON paths can produce different text for the same value.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelneMex {
    /// <summary>
    /// Very basic and slow fallback serialization using JSON that strips away the type information.
    /// </summary>
    public class BasicJsonSerializer<T> : ISerializer<T> {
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

        /// <summary>
        /// Any conversion failure is logged and turned into default(T), so callers get null or zero
        /// instead of an exception.
        /// </summary>
        public T FromJson(JToken json) {
            try {
                return json.ToObject<T>();
            }
            catch (System.Exception e) {
                Debug.LogException(e);
            }

            return default(T);
        }

        /// <summary>
        /// The binary form is just the JsonUtility string, so read must parse it back with
        /// FromString.
        /// </summary>
        public void write(NetworkWriter writer, T value) {
            writer.WriteString(ToString(value));
        }

        public T read(NetworkReader reader) {
            return FromString(reader.ReadString(false));
        }

        public string GetTypeName() {
            return typeof(T).Name;
        }
    }
}
