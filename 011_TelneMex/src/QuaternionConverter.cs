/*
 * Serializes Unity quaternions to JSON as an object holding Euler angles in degrees, with x, y and
 * z properties. When reading, it rebuilds them with Quaternion.Euler.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace TelneMex
{
    public class QuaternionConverter : JsonConverter<Quaternion>
    {
        public override void WriteJson(JsonWriter writer, Quaternion value, JsonSerializer serializer)
        {
            // eulerAngles gives each angle in the range 0 to 360, so a rotation of -90 about y is
            // written as y 270. The values may differ from the angles first set, but they describe
            // the same rotation.
            Vector3 euler = value.eulerAngles;
            writer.WriteStartObject();
            writer.WritePropertyName("x");
            writer.WriteValue(euler.x);
            writer.WritePropertyName("y");
            writer.WriteValue(euler.y);
            writer.WritePropertyName("z");
            writer.WriteValue(euler.z);
            writer.WriteEndObject();
        }

        public override Quaternion ReadJson(JsonReader reader, Type objectType, Quaternion existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Missing properties stay 0, and unknown property names are read past and ignored.
            float x = 0, y = 0, z = 0;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    string propertyName = (string)reader.Value;
                    // Steps onto the value token so that reader.Value holds the number.
                    // Convert.ToSingle accepts the long or double that Json.NET yields.
                    reader.Read();
                    switch (propertyName)
                    {
                        case "x": x = Convert.ToSingle(reader.Value); break;
                        case "y": y = Convert.ToSingle(reader.Value); break;
                        case "z": z = Convert.ToSingle(reader.Value); break;
                    }
                }
                else if (reader.TokenType == JsonToken.EndObject)
                {
                    break;
                }
            }
            return Quaternion.Euler(x, y, z);
        }
    }
}
