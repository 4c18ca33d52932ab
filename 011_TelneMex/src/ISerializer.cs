using UnityEngine;
using Newtonsoft.Json.Linq;

namespace TelneMex
{
    /// <summary>
    /// Turns T into text, JSON and binary form and back; each pair should round-trip.
    /// </summary>
    public interface ISerializer<T>
    {
        // renders the given value as a string, without changing the setting of the property.
        string ToString(T value);
        // converts from a string to T without changing to it
        T FromString(string s);
        JToken ToJson(T value);
        T FromJson(JToken json);
        void write(NetworkWriter writer, T value);
        T read(NetworkReader reader);
        string GetTypeName();
    }
}
