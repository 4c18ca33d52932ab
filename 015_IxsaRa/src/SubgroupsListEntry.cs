/*
 * Displays one subgroup row from a list of strings. Item 0 is the name shown as text, and items 1
 * to 3 set the Default, ForceOn and ForceOff toggles. Selection is only a local flag, and Activate
 * raises onActivate with the stored list.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using IxsaRa.UI;



public class SubgroupsListEntry : MonoBehaviour, IUIListEntry<List<string>>
{
    private List<string> data;

    public UnityEvent<List<String>> onActivate = new UnityEvent<List<String>>();
    private TMP_Text text_Subgroup;
    private Toggle toggle_Default;
    private Toggle toggle_ForceOn;
    private Toggle toggle_ForceOff;
    protected void Awake()
    {
        Init();
    }
    private bool initialized = false;
    private bool selected = false;
    public void Init()
    {

        // The child objects must carry exactly these names. Each reference is cached here for
        // every later SetData call.
        text_Subgroup = transform.Find("Text_Subgroup").GetComponent<TMP_Text>();
        toggle_Default = transform.Find("Toggle_Default").GetComponent<Toggle>();
        toggle_ForceOn = transform.Find("Toggle_ForceOn").GetComponent<Toggle>();
        toggle_ForceOff = transform.Find("Toggle_ForceOff").GetComponent<Toggle>();
        initialized = true;
    }

    public void SetData(List<string> _data)
    {
        // The list is kept even when it is null or has fewer than four items, and in that case the
        // text and toggles keep their earlier state.
        data = _data;
        if (_data == null || _data.Count < 4)
        {
            return;
        }
        // SetData can be called before Awake has run, so the child references are resolved here on
        // demand.
        if (!initialized)
        {
            Init();
        }
        text_Subgroup.text = _data[0];
        // SetIsOnWithoutNotify sets a toggle without firing its onValueChanged event, so loading
        // data does not look like a user edit. The comparison is exact and case-sensitive. For
        // example, "true" turns a toggle on, while "True" or "1" leaves it off.
        toggle_Default.SetIsOnWithoutNotify(_data[1] =="true"?true:false);
        toggle_ForceOn.SetIsOnWithoutNotify(_data[2] == "true" ? true : false);
        toggle_ForceOff.SetIsOnWithoutNotify(_data[3] == "true" ? true : false);

    }

    public List<string> GetData()
    {
        return data;
    }

    public void Select()
    {
        selected = true;
    }

    public void Deselect()
    {
        selected = false;
    }

    public bool Isselected()
    {
        return selected;
    }

    public void Destroy()
    {
        // DestroyImmediate removes the row at once rather than at the end of the frame.
        DestroyImmediate(gameObject);
    }

    public void Activate()
    {
        // Listeners receive the same list reference that this row holds.
        onActivate.Invoke(data);
    }

    public void AddListeners(System.Action<IUIListEntry<List<String>>, int> selectListener, System.Action<IUIListEntry<List<String>>, int> activateListener, Action<IUIListEntry<List<string>>, int> valueChangedListener)
    {
    }
}
