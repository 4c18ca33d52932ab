/*
 * Serializers for bool, unmanaged primitives, enums and lists. Each one offers a string form, a
 * JSON form and a binary form through NetworkWriter and NetworkReader. ListSerializer builds on an
 * element serializer, either passed in or fetched from Serializers.GetSerializer, so lists nest by
 * chaining serializers.
 */
using System;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TelneMex {
    public class BooleanSerializer : ISerializer<bool> {
        public string ToString(bool value) {
            // With the invariant culture this gives "True" or "False".
            return (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
        }

        public bool FromString(string s) {
            // Parses text such as "true" or "False"; other text makes the conversion throw.
            return (bool)Convert.ChangeType(s, typeof(bool), CultureInfo.InvariantCulture);
        }

        public JToken ToJson(bool value) {
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public bool FromJson(JToken json) {
            return json.Value<bool>();
        }

        public void write(NetworkWriter writer, bool value) {
            writer.WriteBool(value);
        }

        public bool read(NetworkReader reader) {
            return reader.ReadBool();
        }

        public string GetTypeName() {
            return "Boolean";
        }
    }

    /// <summary>
    /// The unmanaged constraint lets write and read move the raw value through the blittable writer
    /// and reader, so both sides must use the same T.
    /// </summary>
    public class PrimitiveSerializer<T> : ISerializer<T> where T : unmanaged {
        public string ToString(T value) {
            return (string)Convert.ChangeType(value, typeof(string), CultureInfo.InvariantCulture);
        }

        public T FromString(string s) {
            // Null or empty text yields default(T), for example 0 for int, instead of a parse
            // error.
            if (string.IsNullOrEmpty(s))
                return default(T);

            return (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
        }

        public JToken ToJson(T value) {
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public T FromJson(JToken json) {
            return json.Value<T>();
        }

        public void write(NetworkWriter writer, T value) {
            writer.WriteBlittable(value);
        }

        public T read(NetworkReader reader) {
            return reader.ReadBlittable<T>();
        }

        public string GetTypeName() {
            return typeof(T).Name;
        }
    }

    public class EnumSerializer<T> : ISerializer<T> where T : System.Enum {
        public string ToString(T value) {
            // Stores the underlying numeric value, for example a member with value 3 becomes "3".
            return Convert.ToInt32(value).ToString();
        }

        public T FromString(string s) {
            int intValue;
            // Only integers that match a defined member are accepted; anything else throws
            // ArgumentException.
            if (int.TryParse(s, out intValue) && Enum.IsDefined(typeof(T), intValue)) {
                return (T)Enum.ToObject(typeof(T), intValue);
            }

            throw new ArgumentException("Invalid string value for conversion.");
        }

        public JToken ToJson(T value) {
            if (value == null) return null;
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public T FromJson(JToken json) {
            return json.ToObject<T>(JsonSerializationSettings.jsonSerializer);
        }

        public void write(NetworkWriter writer, T value) {
            // Sends one byte, so Convert.ToByte throws for underlying values outside 0 to 255.
            writer.WriteByte(Convert.ToByte(value));
        }

        public T read(NetworkReader reader) {
            // The byte is turned into T without checking that a member with that value exists.
            return (T)Enum.ToObject(typeof(T), reader.ReadByte());
        }

        public string GetTypeName() {
            return "enum/" + typeof(T).Name;
        }
    }

    public class ListSerializer<T> : ISerializer<List<T>> {
        private ISerializer<T> elementSerializer;
        /// <summary>
        /// The default separator is the ASCII unit separator, so element strings must not contain
        /// it.
        /// </summary>
        private char separator = '\u001f';

        public ListSerializer(ISerializer<T> _elementSerializer, char _separator = '\u001f') {
            separator = _separator;
            // A null element serializer falls back to the registry lookup for T.
            if (_elementSerializer == null) {
                _elementSerializer = Serializers.GetSerializer<T>();
            }

            elementSerializer = _elementSerializer;
        }

        public ListSerializer() {
            elementSerializer = Serializers.GetSerializer<T>();
        }

        public string ToString(List<T> value) {
            if (value == null) return "";
            // Converting a List<T> to its own type returns the same list object.
            var list = (List<T>)Convert.ChangeType(value, typeof(List<T>), CultureInfo.InvariantCulture);
            string ret = "";
            for (int i = 0; i < list.Count; i++) {
                ret += separator.ToString() + elementSerializer.ToString(list[i]);
            }

            return ret;
        }

        public List<T> FromString(string s) {
            var result = new List<T>();
            var segments = s.Split(separator);
            // Starts at 1 to skip the empty text before the first separator; "" splits into one
            // segment and yields an empty list.
            for (int i = 1; i < segments.Length; i++) {
                result.Add(elementSerializer.FromString(segments[i]));
            }

            return result;
        }

        public JToken ToJson(List<T> value) {
            if (value == null) return null;
            return JToken.FromObject(value, JsonSerializationSettings.jsonSerializer);
        }

        public List<T> FromJson(JToken json) {
            return json.ToObject<List<T>>();
        }

        public void write(NetworkWriter writer, List<T> value) {
            // A null list is written as count 0, so read gives back an empty list, not null.
            if (value == null) {
                writer.WriteUShort(0);
                return;
            }

            // The count is sent as a ushort, which limits a list to 65535 elements.
            if (value.Count > ushort.MaxValue) {
                throw new Exception("ListSerializer can only serialize lists with less than 65536 elements");
            }

            writer.WriteUShort((ushort)value.Count); // count serialization 

            for (int i = 0; i < value.Count; i++) {
                elementSerializer.write(writer, value[i]);
            }
        }

        public List<T> read(NetworkReader reader) {
            // Reads the count first, then exactly that many elements, in the order write sent
            // them.
            int elementCount = reader.ReadUShort(); // count deserialization 

            var list = new List<T>();
            for (int i = 0; i < elementCount; i++) {
                list.Add(elementSerializer.read(reader));
            }

            return list;
        }

        public string GetTypeName() {
            return "List<" + elementSerializer.GetTypeName() + ">";
        }
    }
}
