/*
 * Reports, as a list index, which toggle is selected, raising the event only when that index
 * changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using IxsaRa.UI;
using TelneMex;
public class UIToggleGroupEntrySelector : MonoBehaviour
{
    public List<UIToggle> toggleList = new List<UIToggle>();
    private int selectedToggleIdx = -1;
    public UnityEvent<int> toggleGroupSelectedEntryChangedEvent = new UnityEvent<int>();

    void Start()
    {
        foreach(UIToggle toggle in toggleList){
            toggle.GetComponent<Toggle>().onValueChanged.AddListener(OnValueChanged);
        }
    }
    private void OnValueChanged(bool flag)
    {
        var newSelectedIdx = -1;
        int idx = 0;
        foreach(UIToggle toggle in toggleList){
            // Each change triggers a full rescan that ignores flag. Only toggles owned by this
            // client count, and the first one that is on wins. Example: 0 off, 1 on and owned
            // gives 1; if none is on, the result is -1.
            if(toggle.IsOwnedByMe() && toggle.GetComponent<Toggle>().isOn) {
                newSelectedIdx = idx;
                break;
            }
            idx++;
        }

        if(newSelectedIdx != selectedToggleIdx) {
            selectedToggleIdx = newSelectedIdx;
            toggleGroupSelectedEntryChangedEvent.Invoke(selectedToggleIdx);
        }
       
    }
}
