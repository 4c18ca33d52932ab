/*
 * Sets the same visibility value on every listed group through the visibility manager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.UI;

public class ToggleVisibility : MonoBehaviour
{
    public List<string> groups;

    public void Toggle(bool value)
    {
        foreach (var group in groups)
        {
            VisibilityManager.instance.Toggle(group, value);
        }
    }
}
