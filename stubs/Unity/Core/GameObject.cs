// Stand-in for UnityEngine.GameObject (Unity engine): components, activation, lookup, messages, primitives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        Transform transformComponent;
        bool activeSelfFlag = true;
        internal bool isAsset;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = Player.LoadingAsset;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transformComponent = rect ? new RectTransform() : new Transform();
            Attach(transformComponent);
            Player.Register(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool rect, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transformComponent = rect ? new RectTransform() : new Transform();
            Attach(transformComponent);
            Player.Register(this);
        }

        void Attach(Component c)
        {
            c.gameObjectRef = this;
            ComponentList.Add(c);
        }

        public Transform transform => transformComponent;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transformComponent.parent == null || transformComponent.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        /// <summary>
        /// Always the active scene here; Unity returns the scene the object actually belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            var before = Player.ActiveStates(this);
            activeSelfFlag = value;
            Player.ApplyActivationChange(this, before);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transformComponent is RectTransform)) UpgradeToRectTransform();
                return transformComponent;
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)CreateInstance(type);
            Attach(c);
            if (!isAsset) Player.ComponentAdded(c);
            return c;
        }

        internal Component AddComponentSilently(Type type)
        {
            var c = (Component)CreateInstance(type);
            Attach(c);
            return c;
        }

        internal void UpgradeToRectTransform()
        {
            var old = transformComponent;
            var rt = new RectTransform();
            rt.gameObjectRef = this;
            rt.CopyFrom(old);
            ComponentList[ComponentList.IndexOf(old)] = rt;
            transformComponent = rt;
        }

        internal void RemoveComponent(Component c) => ComponentList.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in ComponentList) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public Component GetComponent(string type) => ComponentList.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => ComponentList.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => ComponentList.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transformComponent.ChildList.ToList())
                foreach (var g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }

        // As in Unity, the object the search starts on is checked even when it is inactive itself; inactive children are skipped.
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponents<T>().Concat(GetComponentsInChildren<T>(true).Where(c => includeInactive || !(c is Component k) || k.gameObject.activeInHierarchy)).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponent(type) ?? SelfAndDescendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        internal IEnumerable<GameObject> SelfAndAncestors()
        {
            for (var t = transformComponent; t != null; t = t.parent) yield return t.gameObject;
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => SelfAndAncestors().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        // ---- lookup ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var root in Player.SceneGameObjects().Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == parts[0]))
                {
                    var t = root.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Player.SceneGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Player.SceneGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Player.SceneGameObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        // ---- messages ----
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (var c in ComponentList.OfType<MonoBehaviour>().ToList())
                received |= Player.InvokeMessage(c, methodName, value, value != null);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored and every object is sent DontRequireReceiver, so no
            // error is logged when nothing answers; Unity logs one under RequireReceiver.
            foreach (var g in SelfAndDescendants(false).ToList()) g.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }
        public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);

        // ---- primitives ----
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        // ---- destruction and cloning (used by Object) ----
        internal override void DestroyNow()
        {
            if (destroyed) return;
            var wasActive = activeInHierarchy;
            foreach (var child in transformComponent.ChildList.ToList()) child.gameObject.DestroyNow();
            foreach (var c in ComponentList.ToList()) Player.ComponentDestroyed(c, wasActive);
            transformComponent.SetParentRaw(null);
            base.DestroyNow();
            foreach (var c in ComponentList) c.destroyed = true;
            Player.Unregister(this);
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transformComponent is RectTransform, false);
            map[src] = go;
            go.activeSelfFlag = src.activeSelfFlag;
            go.layer = src.layer;
            go.tag = src.tag;
            go.transformComponent.CopyFrom(src.transformComponent);
            map[src.transformComponent] = go.transformComponent;
            foreach (var c in src.ComponentList)
                if (!(c is Transform) && !c.destroyed) map[c] = go.AddComponentSilently(c.GetType());
            foreach (var child in src.transformComponent.ChildList)
                CloneTree(child.gameObject, map).transformComponent.SetParentRaw(go.transformComponent);
            return go;
        }

        /// <summary>After a clone is built: Awake/OnEnable for every active component in the tree.</summary>
        internal void ActivateTree()
        {
            foreach (var g in SelfAndDescendants(true).ToList())
                foreach (var c in g.ComponentList.ToList())
                    if (!(c is Transform)) Player.ComponentAdded(c);
        }
    }
}
