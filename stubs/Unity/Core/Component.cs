// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine): messages, coroutines, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef?.name; set { if (gameObjectRef != null) gameObjectRef.name = value; } }
        public string tag { get => gameObjectRef.tag; set => gameObjectRef.tag = value; }
        public bool CompareTag(string t) => gameObjectRef.CompareTag(t);

        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();
        public Component GetComponent(Type type) => gameObjectRef.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObjectRef.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObjectRef.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObjectRef.GetComponents(results);
        public Component[] GetComponents(Type type) => gameObjectRef.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectRef.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObjectRef.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObjectRef.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => gameObjectRef.GetComponentsInChildren(results);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObjectRef.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObjectRef.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObjectRef.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObjectRef.BroadcastMessage(methodName, parameter, options);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole game object; Unity instead refuses
            // and logs an error that the Transform component can't be destroyed.
            if (this is Transform) { gameObjectRef.DestroyNow(); return; }
            Player.ComponentDestroyed(this, gameObjectRef.activeInHierarchy);
            gameObjectRef.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                Player.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObjectRef != null && gameObjectRef.activeInHierarchy && !destroyed;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnableCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<Player.Invocation> invocations = new List<Player.Invocation>();

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObjectRef.activeInHierarchy || destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Advance();
            return co;
        }

        public Coroutine StartCoroutine(string methodName, object value = null)
        {
            var m = Player.FindMethod(GetType(), methodName, value != null ? 1 : 0);
            return StartCoroutine((IEnumerator)m.Invoke(this, value != null ? new[] { value } : null));
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stop(); coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in coroutines.ToArray())
                if (co.root == routine) StopCoroutine(co);
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var co in coroutines.ToArray())
                if (co.methodName == methodName) StopCoroutine(co);
        }
        public void StopAllCoroutines()
        {
            foreach (var co in coroutines.ToArray()) co.Stop();
            coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => invocations.Add(new Player.Invocation(methodName, Time.time + time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invocations.Add(new Player.Invocation(methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => invocations.Clear();
        public void CancelInvoke(string methodName) => invocations.RemoveAll(i => i.method == methodName);
        public bool IsInvoking() => invocations.Count > 0;
        public bool IsInvoking(string methodName) => invocations.Exists(i => i.method == methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
