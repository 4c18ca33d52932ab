/*
 * Three Json.NET converters write a Range of float, double or int as a two-element JSON array of
 * min then max, and read it back. A range with min 1 and max 5 appears as [1, 5].
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace TelneMex
{
public class RangeFloatConverter : JsonConverter<Range<float>>
{
    public override void WriteJson(JsonWriter writer, Range<float> value, JsonSerializer serializer)
    {
        writer.WriteStartArray();
        writer.WriteValue(value.min);
        writer.WriteValue(value.max);
        writer.WriteEndArray();
    }

    public override Range<float> ReadJson(JsonReader reader, Type objectType, Range<float> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // JArray.Load consumes the whole array token, and a value that is not an array throws
        // here.
        JArray array = JArray.Load(reader);
        // Exactly two elements are required, so [1] or [1, 2, 3] throws. The order of min and max
        // is not compared.
        if (array.Count != 2) { throw new JsonSerializationException("Expected array of two elements for Range<float>"); }
        // ToObject converts each element to the target type, so the JSON integer 2 reads as 2f.
        float min = array[0].ToObject<float>();
        float max = array[1].ToObject<float>();
        return new Range<float>(min, max);
    }
}

public class RangeDoubleConverter : JsonConverter<Range<double>>
{
    public override void WriteJson(JsonWriter writer, Range<double> value, JsonSerializer serializer)
    {
        writer.WriteStartArray();
        writer.WriteValue(value.min);
        writer.WriteValue(value.max);
        writer.WriteEndArray();
    }

    public override Range<double> ReadJson(JsonReader reader, Type objectType, Range<double> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // Same two-element rule and conversion as the float converter, but with doubles.
        JArray array = JArray.Load(reader);
        if (array.Count != 2) { throw new JsonSerializationException("Expected array of two elements for Range<double>"); }
        double min = array[0].ToObject<double>();
        double max = array[1].ToObject<double>();
        return new Range<double>(min, max);
    }
}

public class RangeIntConverter : JsonConverter<Range<int>>
{
    public override void WriteJson(JsonWriter writer, Range<int> value, JsonSerializer serializer)
    {
        writer.WriteStartArray();
        writer.WriteValue(value.min);
        writer.WriteValue(value.max);
        writer.WriteEndArray();
    }

    public override Range<int> ReadJson(JsonReader reader, Type objectType, Range<int> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // Same two-element rule as the float converter, reading both elements as int.
        JArray array = JArray.Load(reader);
        if (array.Count != 2) { throw new JsonSerializationException("Expected array of two elements for Range<int>"); }
        int min = array[0].ToObject<int>();
        int max = array[1].ToObject<int>();
        return new Range<int>(min, max);
    }
}
}
