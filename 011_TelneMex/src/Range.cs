using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Closed interval [min, max]; JSON form is [min, max] (RangeConverters), network form min then max.
/// </summary>
[Serializable]
[JsonConverter(typeof(RangeJsonConverter))]
public struct Range<T> where T : IComparable<T> {
    public T min;
    public T max;

    public Range(T min, T max) {
        this.min = min;
        this.max = max;
    }

    public bool Contains(T value) {
        return value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;
    }

    public override string ToString() {
        return "[" + min + ", " + max + "]";
    }
}

/// <summary>
/// The [min, max] form for any Range<T>, so a plain ToObject reads what the serializers write.
/// </summary>
public class RangeJsonConverter : JsonConverter {
    public override bool CanConvert(Type objectType) {
        return objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(Range<>);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        Type type = value.GetType();
        serializer.Serialize(writer, new[] { type.GetField("min").GetValue(value), type.GetField("max").GetValue(value) });
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        JArray array = JArray.Load(reader);
        if (array.Count != 2) { throw new JsonSerializationException("Expected array of two elements for " + objectType); }
        Type element = objectType.GetGenericArguments()[0];
        return Activator.CreateInstance(objectType, array[0].ToObject(element, serializer), array[1].ToObject(element, serializer));
    }
}
