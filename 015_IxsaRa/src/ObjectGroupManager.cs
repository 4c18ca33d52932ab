/*
 * Keeps lists of objects keyed by group name and notifies per-group listeners whenever a group's
 * list changes. Groups and their events are created on demand, and listeners receive the stored
 * list itself, not a copy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;
using UnityEngine.UI;
using TMPro;

public class ObjectGroupManager<T,M> : Singleton<M> where M : MonoBehaviour
{
    Dictionary<string, List<T>> objectGroups = new Dictionary<string, List<T>>();

    public Dictionary<string, UnityEvent<List<T>>> changedEvents = new Dictionary<string, UnityEvent<List<T>>>();

    public virtual void RegisterObject(string group, T obj)
    {
        // Duplicates are not checked, so registering the same object twice adds it twice; Remove
        // later takes out one occurrence.
        if (!objectGroups.ContainsKey(group))
        {
            objectGroups[group] = new List<T>();
        }
        objectGroups[group].Add(obj);

        if (changedEvents.ContainsKey(group))
        {
            changedEvents[group].Invoke(objectGroups[group]);
        }
    }

    public void UnregisterObject(string group, T obj)
    {
        if (objectGroups.ContainsKey(group))
        {
            objectGroups[group].Remove(obj);
        }

        if (changedEvents.ContainsKey(group))
        {
            changedEvents[group].Invoke(objectGroups[group]);
        }
    }

    public List<T> GetObjects(string group)
    {
        if (objectGroups.ContainsKey(group))
        {
            return objectGroups[group];
        }

        // An unknown group gives null, not an empty list, so callers must check.
        return null;
    }

    public void AddChangeListener(string group, UnityAction<List<T>> eventHandler)
    {
        if (!changedEvents.ContainsKey(group))
        {
            // A listener may be added before any object exists in the group; RegisterObject fires
            // only if this event exists.
            changedEvents[group] = new UnityEvent<List<T>>();
        }
        changedEvents[group].AddListener(eventHandler);
    }

    public void RemoveChangeListener(string group, UnityAction<List<T>> eventHandler)
    {
        if (changedEvents.ContainsKey(group))
        {
            changedEvents[group].RemoveListener(eventHandler);
        }
    }
}
