/*
 * Gives read access to a message's Command, object id and property name, a value decoded through
 * an optional ISerializer, and its JSON form.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


using UnityEngine;

namespace TelneMex
{
    public interface IMessage
    {
        Command cmd { get; }
        int id { get; }
        string property { get; }
        T GetValue<T>(ISerializer<T> serializer = null);
        string ToJson();
    }
}
