/*
 * An editable list row holding one Vector3, shown in three input fields found by child name. When
 * an edit ends, the text is parsed. On success the matching component is stored and onValueChanged
 * fires with the whole vector. In every case the field is rewritten from the stored value, so
 * unparsable text reverts to the previous number. SetData runs Init itself if it has not run yet.
 */
using UnityEngine;
using IxsaRa.UI;
using IxsaRa.Core;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using TelneMex;
using IxsaRa;
using System;
using UnityEngine.EventSystems;

public class ControlPointPositionListEntry : StyledSelectableButton, IUIListEntry<Vector3>, IPointerClickHandler {

    public UnityEvent<Vector3> onActivate = new UnityEvent<Vector3>();
    public UnityEvent<Vector3> onValueChanged = new UnityEvent<Vector3>();

    public string numberFormat = "0.000000";
    private Vector3 data;
    private TMP_InputField textX;
    private TMP_InputField textY;
    private TMP_InputField textZ;

    private bool initialized = false;

    protected override void Awake() {
        base.Awake();
        Init();
    }

    public void Init() {
        textX = this.transform.Find("Input_X").GetComponent<TMP_InputField>();
        textY = this.transform.Find("Input_Y").GetComponent<TMP_InputField>();
        textZ = this.transform.Find("Input_Z").GetComponent<TMP_InputField>();

        textX.onEndEdit.AddListener(value => {
            // Parses with the current culture. For example, "abc" fails: data stays unchanged, no
            // event fires, and the field shows the old value in numberFormat, e.g. "0.250000".
            if (float.TryParse(value, out float resultValue)) {
                data.x = resultValue;
                onValueChanged.Invoke(data);
            }
            this.textX.text = data.x.ToString(numberFormat);
        });
        textY.onEndEdit.AddListener(value => {
            if (float.TryParse(value, out float resultValue)) {
                data.y = resultValue;
                onValueChanged.Invoke(data);
            }
            this.textY.text = data.y.ToString(numberFormat);
        });
        textZ.onEndEdit.AddListener(value => {
            if (float.TryParse(value, out float resultValue)) {
                data.z = resultValue;
                onValueChanged.Invoke(data);
            }
            this.textZ.text = data.z.ToString(numberFormat);
        });

        initialized = true;
    }

    /// <summary>
    /// Stores the vector and refreshes the fields without raising onValueChanged, so values set in
    /// code do not echo back as edits.
    /// </summary>
    public void SetData(Vector3 _data) {
        data = _data;

        if (!initialized) {
            Init();
        }
        textX.text = data.x.ToString(numberFormat);
        textY.text = data.y.ToString(numberFormat);
        textZ.text = data.z.ToString(numberFormat);
    }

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
        // Passes the currently stored vector, including any edits already parsed.
        onActivate.Invoke(GetData());
    }

    public void AddListeners(Action<IUIListEntry<Vector3>, int> selectListener, Action<IUIListEntry<Vector3>, int> activateListener, Action<IUIListEntry<Vector3>, int> valueChangedListener) {
    }
}
