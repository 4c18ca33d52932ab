/*
 * Tracks visibility groups and remembers the last value set for each, so objects that register
 * later get the same state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;
using UnityEngine.UI;
using TMPro;

public class VisibilityManager : ObjectGroupManager<IVisibility, VisibilityManager>
{
    // permanent (over recreation of register/unregisterobjects) state for groups
    public Dictionary<string, bool> visibility = new Dictionary<string, bool>();

    private void Apply(Component obj, bool value)
    {
        var visObj = obj.GetComponent<IVisibility>();
        visObj.ShowVisualization(value);
    }
    
    public void Toggle(string group, bool value)
    {
        // The value is stored even when the group has no objects yet.
        visibility[group] = value;

        Debug.Log("ToggleVisibility for group '" + group + "': " + value);
        var objects = GetObjects(group);
        if(objects == null)
        {
            return;
        }

        foreach (var obj in objects)
        {
            obj.ShowVisualization(value);
        }
    }

    public override void RegisterObject(string group, IVisibility obj)
    {
        base.RegisterObject(group, obj);

        // A group that was never toggled leaves a newly registered object as it is.
        if (visibility.ContainsKey(group))
        {
            Debug.Log("ApplyVisibility for group '" + group + "' on object '" + obj + "': " + visibility[group]);
            obj.ShowVisualization(visibility[group]);
        }
    }
}
