using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace TelneMex
{
    /// <summary>
    /// MonoBehaviours that also implement FixtureManagement.IFixture and require Start to be called are referred to as "Fixtures"
    /// </summary>
    public class Fixture : MonoBehaviour, IFixture
    {
        /// <summary>
        /// Registry keyed by fixture name. Being static, it is shared by every Fixture and outlives
        /// scene loads until ClearFixtures runs.
        /// </summary>
        protected static Dictionary<string, IFixture> inventory = new Dictionary<string, IFixture>();
        protected static Dictionary<string, UnityEvent<IFixture>> onAvailable = new Dictionary<string, UnityEvent<IFixture>>();
        protected static Dictionary<System.Type, UnityEvent<IFixture>> onAvailableType = new Dictionary<System.Type, UnityEvent<IFixture>>();
        /// <summary>
        /// Holds only the first stack trace per name, so it shows where a missing fixture was first
        /// asked for.
        /// </summary>
        protected static Dictionary<string, StackTrace> unresolved = new Dictionary<string, StackTrace>();

        public string name;

        /// <summary>
        /// Convenience function for release builds, between scenes
        /// </summary>
        public static void ClearFixtures()
        {
            inventory.Clear();
            onAvailable.Clear();
            onAvailableType.Clear();
        }

        /// <summary>
        /// Return a list of all the name of all the Fixtures registered in inventory.
        /// </summary>
        /// <returns></returns>
        public static List<string> ListFixtureIds()
        {
            return inventory.Keys.ToList();
        }

        /// <summary>
        /// Return a list of the names of all unresolved Fixture references, each with the stack trace of where it was referenced.
        /// </summary>
        /// <returns></returns>
        public static List<string> ListUnresolvedFixtureIds()
        {
            return unresolved.Keys.ToList().Select(t => $"'{t}'" + unresolved[t]).ToList();
        }

        public static void RegisterFixture(string name, IFixture fixture)
        {
            // On a duplicate name the first fixture stays registered, and the second is never
            // found by Lookup or passed to listeners.
            if (inventory.ContainsKey(name)) { Debug.LogError($"Fixture '{name}' already exists in the inventory."); return; }
            inventory.Add(name, fixture);
            // Type listeners fire before name listeners. Both fire after the fixture is in
            // inventory, so a listener can already Lookup it.
            InvokeOnAvailableType(fixture);
            if (onAvailable.ContainsKey(name)) onAvailable[name].Invoke(fixture);
        }

        protected static void InvokeOnAvailableType(IFixture fixture)
        {
            // Matching uses each component's exact runtime type, so a listener on a base class or
            // interface does not fire. Two components of the same type fire it twice.
            foreach (Component c in fixture.gameObject.GetComponents<Component>())
            {
                // A component whose script is missing comes back as null.
                if (c == null) { Debug.LogWarning("NULL Component; missing script?"); continue; }
                Type t = c.GetType();
                if (!onAvailableType.ContainsKey(t)) continue;
                onAvailableType[t].Invoke(fixture);
            }
        }

        public static void UnregisterFixture(string name, IFixture fixture)
        {
            if (!inventory.ContainsKey(name)) return;
            // Removes only if this exact fixture holds the name, so destroying a rejected
            // duplicate leaves the original registered.
            if (inventory[name] == fixture) inventory.Remove(name);
        }

        protected static UnityEvent<IFixture> OnAvailable(string name)
        {
            // Created on first request, so a name counts as referenced even if its listener is
            // later removed.
            if (!onAvailable.ContainsKey(name)) onAvailable.Add(name, new UnityEvent<IFixture>());
            return onAvailable[name];
        }

        protected static void AddOnAvailableListener(string name, UnityAction<IFixture> action)
        {
            OnAvailable(name).AddListener(action);
            // Runs at once if the fixture is already present. The listener also stays subscribed,
            // so it fires again if the name registers again.
            if (inventory.ContainsKey(name)) action.Invoke(inventory[name]);
        }

        protected static void RemoveOnAvailableListener(string name, UnityAction<IFixture> action)
        {
            OnAvailable(name).RemoveListener(action);
        }

        /// <summary>
        /// Returns all unresolved names of Fixtures referenced by Reference(), but which are not present at this time
        /// </summary>
        public static List<string> GetUnresolvedReferences()
        {
            List<string> unresolvedNames = new List<string>();
            foreach (KeyValuePair<string, UnityEvent<IFixture>> pair in onAvailable)
            {
                string name = pair.Key;
                if (!inventory.ContainsKey(name)) unresolvedNames.Add(name);
            }
            return unresolvedNames;
        }

        static void addUnresolved(string name, StackTrace stack)
        {
            if (unresolved.ContainsKey(name)) return;
            unresolved.Add(name, stack);
        }

        /// <summary>
        /// When a Fixture of the corresponding ID is available, passes it to action.
        /// </summary>
        public static void Reference(string name, UnityAction<IFixture> action)
        {
            addUnresolved(name, new StackTrace());
            AddOnAvailableListener(name, delegate(IFixture f)
            {
                unresolved.Remove(name);
                action.Invoke(f);
            });
        }

        /// <summary>
        /// When a IFixture of the corresponding ID is available, passes its component of type T to action.
        /// T must be a class or interface.
        /// </summary>
        public static void Reference<T>(string name, UnityAction<T> action)
        {
            addUnresolved(name, new StackTrace());
            UnityAction<IFixture> wrap = delegate (IFixture fixture)
            {
                // Returning early here leaves the name in unresolved.
                if (fixture == null) { Debug.LogWarning("Referenced Fixture " + name + " is already null"); return; }
                T cast = fixture.gameObject.GetComponent<T>();
                if (cast == null) { Debug.LogWarning($"Fixture '{name}' does not have expected component of type '{typeof(T).Name}'."); return; }
                unresolved.Remove(name);
                action.Invoke(cast);
            };
            AddOnAvailableListener(name, wrap);
        }

        /// <summary>
        /// Gets the Fixture by its Name.
        /// </summary>
        public static IFixture Lookup(string name)
        {
            if (!inventory.ContainsKey(name)) return null;
            return inventory[name];
        }

        /// <summary>
        /// Gets the IFixture by its Name.
        /// </summary>
        public static T Lookup<T>(string name) where T : Component
        {
            if (!inventory.ContainsKey(name)) return null;
            return inventory[name].gameObject.GetComponent<T>();
        }

        private void Start()
        {
            // An empty name falls back to the GameObject's name.
            if (string.IsNullOrEmpty(name)) { name = gameObject.name; };
            RegisterFixture(name, this);
        }

        private void OnDestroy()
        {
            UnregisterFixture(name, this);
        }

        #region IFixture implementations
        GameObject IFixture.gameObject => this.gameObject;
        Transform IFixture.transform => this.transform;
        /// <summary>
        /// Maps to the GameObject's name, not the name field used as the registry key.
        /// </summary>
        string IFixture.name { get => base.name; set => base.name = value; }
        T IFixture.GetComponent<T>() => GetComponent<T>();
        T[] IFixture.GetComponents<T>() => GetComponents<T>();
        #endregion
    }
}
