// Stand-in for UnityEngine.JsonUtility (Unity engine): Unity's field rules on top of Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>Public or [SerializeField] fields of serializable types; no properties; types without a default constructor are still created.</summary>
        sealed class UnityFieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                // Fields that hold engine objects are left out here, whereas Unity writes each
                // such reference as an instance ID.
                return Object.AllFields(objectType)
                    .Where(f => !f.IsStatic && Object.IsSerializedField(f) && Object.IsSerializableType(f.FieldType) && !typeof(Object).IsAssignableFrom(f.FieldType))
                    .GroupBy(f => f.Name).Select(g => (MemberInfo)g.First()).ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    c.DefaultCreator = () => Object.CreateInstance(objectType);
                else if (!objectType.IsValueType)
                    c.DefaultCreator = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType);
                c.OverrideCreator = null;
                c.CreatorParameters.Clear();
                return c;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var token = JToken.Parse(json);
                if (token.Type != JTokenType.Object) throw new ArgumentException("JSON must represent an object type.");
                // No check turns away MonoBehaviour or ScriptableObject types here, which Unity's
                // FromJson refuses to create as new instances.
                return token.ToObject(type, JsonSerializer.Create(settings));
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            try { JsonConvert.PopulateObject(json, objectToOverwrite, settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
