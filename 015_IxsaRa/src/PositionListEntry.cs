/*
 * A read-only list row showing a Vector3 in three UIText children, each with `decimals` digits
 * after the point. AddListeners connects the row's activate, select and value-changed events to
 * list-view callbacks, passing the row's sibling index as its position. The row counts as
 * initialized only when all three texts are found; SetData retries Init and stores the vector even
 * if they are missing.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.UI;
using IxsaRa.Core;
using UnityEngine.Events;
using UnityEngine.UI;

public class PositionListEntry : StyledSelectableButton, IUIListEntry<Vector3> {

    public UnityEvent<Vector3> onActivate = new UnityEvent<Vector3>();
    public UnityEvent<Vector3> onValueChanged = new UnityEvent<Vector3>();

    public int decimals = 4;

    private Vector3 data;
    private UIText textX;
    private UIText textY;
    private UIText textZ;

    private bool initialized = false;

    private string formater = "";

    protected override void Awake() {
        base.Awake();
        Init();

        // The format is built after Init, from decimals. With 4 it is "0.0000", so 1.23456 shows
        // as "1.2346". If SetData runs before Awake, the empty format prints values in the general
        // format.
        this.formater = "0.";
        for(int i = 0; i < this.decimals; i++) {
            this.formater += "0";
        }
    }

    public void Init() {
        textX = this.transform.Find("Input_X").GetComponent<UIText>();
        textY = this.transform.Find("Input_Y").GetComponent<UIText>();
        textZ = this.transform.Find("Input_Z").GetComponent<UIText>();
        
        if (textX != null && textY != null && textZ != null) {
            initialized = true;
        }
    }

    public void SetData(Vector3 _data) {
        if (!initialized) {
            Init();
        }
        
        if (initialized) {
            textX.SetText(_data.x.ToString(this.formater));
            textY.SetText(_data.y.ToString(this.formater));
            textZ.SetText(_data.z.ToString(this.formater));
        }
        data = _data;
    }

    private string FormatNumber(float value) {
        string format = "0.";
        for(int i = 0; i < decimals; i++) {
            format += "0";
        }
        return value.ToString(format);
    }

    // List entries can be data containers only. Listener stuff is handled in the UIListView scripts.
    public Vector3 GetData() { return data; }

    public override void Select() {
        selected = true;
    }

    public void Deselect() {
        selected = false;
    }

    public void Destroy() {
        DestroyImmediate(gameObject);
    }

    public void Activate() {
        onActivate.Invoke(GetData());
    }

    public void AddListeners(System.Action<IUIListEntry<Vector3>, int> selectListener, System.Action<IUIListEntry<Vector3>, int> activateListener, System.Action<IUIListEntry <Vector3>, int> valueChangedListener) {
        if (activateListener is not null) {
            onActivate.AddListener(data => {
                // The sibling index is read when the event fires, so it reflects the row's current
                // position. Null callbacks are skipped.
                activateListener.Invoke(this, gameObject.transform.GetSiblingIndex());
            });
        }
        if (selectListener is not null) {
            onSelected.AddListener(() => {
                selectListener.Invoke(this, gameObject.transform.GetSiblingIndex());
            });
        }
        if (valueChangedListener is not null) {
            onValueChanged.AddListener(data => {
                valueChangedListener.Invoke(this, gameObject.transform.GetSiblingIndex());
            }); 
        }
    }
}
