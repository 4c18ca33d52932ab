/*
 * Base for components that save and restore their state as JSON under an identifier.
 */
using System;
using UnityEngine;

namespace IxsaRa.Interactables
{
    public abstract class JsonSerializable : MonoBehaviour
    {
        public string id;
        public bool enforceUniqueID;
    
        public abstract string ToJson();
        public abstract void FromJson(string json);
        public static string GenerateGuid() => System.Guid.NewGuid().ToString();
        
        public virtual string GetQualifiedId()
        {
            // For example, an empty id on an object named Cube gives "[TypeName] Cube". With
            // enforceUniqueID set, each call appends a fresh Guid.
            return (id.Length == 0 ? "[" + GetType().Name + "] " + name : id) + (enforceUniqueID ? " (Guid " + GenerateGuid() + ")" : "");
        }
    }
}
