// Stand-in for UnityEngine.Events (Unity engine): UnityAction delegates and UnityEvents with runtime listeners and the
// persistent calls an asset wires (a target object's public method without arguments).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> listeners = new List<Delegate>();
        internal List<Delegate> Listeners => listeners ?? (listeners = new List<Delegate>());

        /// <summary>A call the asset wires: copied with the event on Instantiate, its target remapped into the clone.</summary>
        [Serializable]
        internal class PersistentCall
        {
            public Object target;
            public string methodName;
        }

        [SerializeField] internal List<PersistentCall> persistentCalls = new List<PersistentCall>();

        public void RemoveAllListeners() => Listeners.Clear();
        public int GetPersistentEventCount() => persistentCalls.Count;

        protected void InvokeAll(Action<Delegate> call)
        {
            foreach (var p in persistentCalls.ToArray())
            {
                // The method is looked up by name as a public method without parameters, so
                // neither the event's arguments nor a stored constant reach a persistent call,
                // unlike Unity, which can pass either.
                try { if (p.target != null) p.target.GetType().GetMethod(p.methodName, Type.EmptyTypes).Invoke(p.target, null); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            foreach (var d in Listeners.ToArray())
            {
                try { call(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void RemoveListener(UnityAction call) => Listeners.Remove(call);
        public void Invoke() => InvokeAll(d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Listeners.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(d => ((UnityAction<T0>)d)(arg0));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2));
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => InvokeAll(d => ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3));
    }
}
