/*
 * Displays one row of a list from a list of strings. The first four items go into four child text
 * fields, found by name. The row keeps its own selection flag and raises onActivate with the
 * stored list when it is activated.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.UI;



public class ActiveNavigationListEntry : MonoBehaviour, IUIListEntry<List<string>>
{
    private List<string> data;

    public UnityEvent<List<String>> onActivate = new UnityEvent<List<String>>();
    private TMP_Text invitor;
    private TMP_Text runtime;
    private TMP_Text acceptType;
    private TMP_Text navigationGroup;
    protected void Awake()
    {
        Init();
    }
    private bool initialized = false;
    private bool selected = false;
    public void Init()
    {

        // The child objects must carry exactly these names. Each field is looked up once here and
        // then reused by every later SetData call.
        invitor = transform.Find("Text_Invitor").GetComponent<TMP_Text>();
        runtime = transform.Find("Text_Runtime").GetComponent<TMP_Text>();
        acceptType = transform.Find("Text_AcceptanceType").GetComponent<TMP_Text>();
        navigationGroup = transform.Find("Text_NavigationGroup").GetComponent<TMP_Text>();
        initialized = true;
    }

    public void SetData(List<string> _data)
    {
        // The list is stored before the length check, so GetData and Activate return it even when
        // it is null or too short. For example, a 3-item list is kept but leaves all four texts
        // unchanged, while a 5-item list shows items 0 to 3 and ignores the fifth.
        data = _data;
        if (_data == null || _data.Count < 4)
        {
            return;
        }
        // SetData can be called before Awake has run, so the child fields are resolved here on
        // demand.
        if (!initialized)
        {
            Init();
        }
        invitor.text = _data[0];
        runtime.text = _data[1];
        acceptType.text = _data[2];
        navigationGroup.text = _data[3];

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
