/*
 * Serializer for Range<T>. The string and JSON forms use Newtonsoft with the shared settings, and
 * the binary form writes the two bounds with T's own serializer.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelneMex {
    public class RangeSerializer<T> : ISerializer<Range<T>> where T : System.IComparable<T> {
        private ISerializer<T> elementSerializer;
        public RangeSerializer() {
            // Looks up the element serializer once, when the object is built, so T must resolve
            // through Serializers.GetSerializer at that point.
            elementSerializer = Serializers.GetSerializer<T>();
        }

        public string ToString(Range<T> value) {
            // Uses jsonSettings, which holds the range converters, so FromString reads back the
            // same format.
            return JsonConvert.SerializeObject(value, JsonSerializationSettings.jsonSettings);
        }
        public Range<T> FromString(string s) {
            return JsonConvert.DeserializeObject<Range<T>>(s, JsonSerializationSettings.jsonSettings);
        }

        public JToken ToJson(Range<T> value) {
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public Range<T> FromJson(JToken json) {
            return json.ToObject<Range<T>>();
        }

        public void write(NetworkWriter writer, Range<T> v) {
            // The order is min and then max, and read depends on that order.
            elementSerializer.write(writer, v.min);
            elementSerializer.write(writer, v.max);
        }

        public Range<T> read(NetworkReader reader) {
            var min = elementSerializer.read(reader);
            var max = elementSerializer.read(reader);
            // Builds the range again from the two bounds read in sequence.
            return new Range<T>(min, max);
        }

        public string GetTypeName() {
            // Composes the name from the element's name, for example "Range<Single>" for float.
            return "Range<" + elementSerializer.GetTypeName() + ">";
        }

    }
}
