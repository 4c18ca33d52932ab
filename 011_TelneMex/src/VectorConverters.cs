/*
 * Json.NET converters that write Vector3 and Vector2 as plain objects holding only their
 * components, and read them back from such objects. Writing emits x, y (and z) in a fixed order.
 * Reading loads the whole object first, so keys may come in any order and extra keys are ignored.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// Writes only x, y, z (Json.NET would otherwise also walk normalized, magnitude, ...); a missing
    /// axis reads as 0.
    /// </summary>
    public class Vector3Converter : JsonConverter<Vector3> {
        public override void WriteJson(JsonWriter writer, Vector3 value, JsonSerializer serializer) {
            writer.WriteStartObject();
            writer.WritePropertyName("x");
            writer.WriteValue(value.x);
            writer.WritePropertyName("y");
            writer.WriteValue(value.y);
            writer.WritePropertyName("z");
            writer.WriteValue(value.z);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Loading the JObject consumes the whole value from the reader, and existingValue is never
        /// used. Reading each axis as a nullable float also turns a JSON null into 0, e.g.
        /// {"x":1,"y":null,"z":2} gives (1, 0, 2).
        /// </summary>
        public override Vector3 ReadJson(JsonReader reader, Type objectType, Vector3 existingValue, bool hasExistingValue, JsonSerializer serializer) {
            JObject o = JObject.Load(reader);
            return new Vector3(o.Value<float?>("x") ?? 0f, o.Value<float?>("y") ?? 0f, o.Value<float?>("z") ?? 0f);
        }
    }

    public class Vector2Converter : JsonConverter<Vector2> {
        public override void WriteJson(JsonWriter writer, Vector2 value, JsonSerializer serializer) {
            writer.WriteStartObject();
            writer.WritePropertyName("x");
            writer.WriteValue(value.x);
            writer.WritePropertyName("y");
            writer.WriteValue(value.y);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Works like the Vector3 reader, so a z key sent with a 2D value is skipped.
        /// </summary>
        public override Vector2 ReadJson(JsonReader reader, Type objectType, Vector2 existingValue, bool hasExistingValue, JsonSerializer serializer) {
            JObject o = JObject.Load(reader);
            return new Vector2(o.Value<float?>("x") ?? 0f, o.Value<float?>("y") ?? 0f);
        }
    }
}
