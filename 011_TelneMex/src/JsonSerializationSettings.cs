/*
 * Builds the Newtonsoft settings and serializer that the ISerializer implementations share, once,
 * in the static constructor. It registers converters for vectors, quaternions and ranges and turns
 * on indented output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace TelneMex {
    public class JsonSerializationSettings {
        public static JsonSerializerSettings jsonSettings;
        internal static JsonSerializer jsonSerializer;
        static JsonSerializationSettings() {
            jsonSettings = new JsonSerializerSettings();

            jsonSettings.Converters.Add(new Vector3Converter());
            jsonSettings.Converters.Add(new Vector2Converter());
            jsonSettings.Converters.Add(new QuaternionConverter());
            jsonSettings.Converters.Add(new RangeFloatConverter());
            jsonSettings.Converters.Add(new RangeDoubleConverter());
            jsonSettings.Converters.Add(new RangeIntConverter());

            // pretty print json formatting
            jsonSettings.Formatting = Formatting.Indented;

            // Reference loops are skipped rather than raising an error during serialization.
            jsonSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

            // Built only after every setting and converter is in place, so the shared serializer
            // includes them all.
            jsonSerializer = JsonSerializer.Create(jsonSettings);
        }
    }
}
