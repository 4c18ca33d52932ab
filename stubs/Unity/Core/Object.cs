// Stand-in for UnityEngine.Object (Unity engine): identity, "destroyed == null", Destroy, Instantiate (deep clone), Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        static int nextInstanceId = 1;
        readonly int instanceId = nextInstanceId++;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public int GetInstanceID() => instanceId;

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Player.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate: deep clone of a GameObject tree, field values copied, references remapped ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var copy = (Object)CloneValue(original.GetType(), original, new Dictionary<object, object>(), true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = GameObject.CloneTree(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && !(src is Transform))
                    CopyFields(src, (Component)pair.Value, map, src.GetType().Assembly == typeof(Object).Assembly);
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            clone.ActivateTree();
            return original is Component c ? (Object)map[c] : clone;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] AllFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldCache[type] = list.ToArray();
        }

        /// <summary>Unity's rule: public or [SerializeField] instance fields, not [NonSerialized], not readonly.</summary>
        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true);
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map, bool allFields)
        {
            foreach (var f in AllFields(src.GetType()))
            {
                if (f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(Component)) continue;
                if (f.IsInitOnly || (!allFields && !IsSerializedField(f))) continue;
                if (!allFields && !IsSerializableType(f.FieldType)) continue;
                f.SetValue(dst, CloneValue(f.FieldType, f.GetValue(src), map, !allFields));
            }
        }

        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            return t.IsSerializable || t.Namespace == typeof(Object).Namespace;
        }

        static object CloneValue(Type declared, object value, Dictionary<object, object> map, bool deep)
        {
            if (value == null) return null;
            if (value is Object uo) return map.TryGetValue(uo, out var mapped) ? mapped : uo;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || !deep) return value;
            if (value is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CloneValue(t.GetElementType(), arr.GetValue(i), map, deep), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(CloneValue(t.GetGenericArguments()[0], item, map, deep));
                return copy;
            }
            if (!IsSerializableType(t)) return value;
            object result = t.IsValueType ? value : CreateInstance(t);
            if (t.IsValueType) return value;
            CopyFields(value, result, map, false);
            return result;
        }

        internal static object CreateInstance(Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- Find ----
        internal static IEnumerable<T> SceneObjects<T>(bool includeInactive)
        {
            foreach (var go in Player.SceneGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (var c in go.ComponentList)
                    if (c is T tc) yield return tc;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => SceneObjects<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => SceneObjects<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => SceneObjects<T>(includeInactive).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => SceneObjects<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => SceneObjects<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => SceneObjects<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => SceneObjects<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => SceneObjects<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => SceneObjects<T>(inactive == FindObjectsInactive.Include).ToArray();
    }
}
