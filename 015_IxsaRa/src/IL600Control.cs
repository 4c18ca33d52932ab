/*
 * Drives three linear machine axes (TransformControl) from 3D buttons and keeps the chosen axis
 * and the three positions in networked properties. Awake gives each NetworkProperty a change
 * callback. Start then finds the axis controls by GameObject name, both in behavior objects
 * already loaded and in any loaded later, and wires the buttons. An axis button takes ownership
 * and stores the axis letter. Holding plus or minus steps that axis by speed, and values outside
 * the axis limits are rejected. The TransformControls are moved only through the change callbacks
 * ApplyXInput, ApplyYInput and ApplyZInput.
 */
using UnityEngine;
using UnityEngine.UI;

using IxsaRa.Behavior;

using TelneMex;

public class IL600Control : NetworkObject
{
    /// <summary>
    /// Each axis stays null until a TransformControl whose GameObject name equals the matching
    /// objName field is found.
    /// </summary>
    private TransformControl xAxis;
    private TransformControl yAxis;
    private TransformControl zAxis;


    /// <summary>
    /// Holds "x", "y" or "z". With any other value, including before the first button press, both
    /// SetAxisInput overloads that read it do nothing.
    /// </summary>
    NetworkProperty<string> selectedControl;
    NetworkProperty<float> xPos;
    NetworkProperty<float> yPos;
    NetworkProperty<float> zPos;

    /// <summary>
    /// Compared for exact equality with GameObject.name in AssignTransformControls.
    /// </summary>
    [SerializeField]
    private string objNameXAxis;
    [SerializeField]
    private string objNameYAxis;
    [SerializeField]
    private string objNameZAxis;

    [SerializeField]
    private Button3dInteraction xAxisButton;

    [SerializeField]
    private Button3dInteraction yAxisButton;

    [SerializeField]
    private Button3dInteraction zAxisButton;

    [SerializeField]
    private Button3dInteraction plusButton;

    [SerializeField]
    private Button3dInteraction minusButton;

    /// <summary>
    /// Amount added to the selected axis on each plus-button hold event, and subtracted on each
    /// minus-button hold event. For example, with speed 0.5 and x at 2, one plus event requests
    /// 2.5.
    /// </summary>
    [SerializeField]
    private float speed;



    private BehaviorManager behaviorManager;

    protected override void Awake()
    {
        // The callbacks passed here are the only path from a property value to the physical axis.
        // The string keys given to AddProperty below identify each property to the base
        // NetworkObject.
        selectedControl = new NetworkProperty<string>(ApplySelectedControl);
        xPos = new NetworkProperty<float>(ApplyXInput);
        yPos = new NetworkProperty<float>(ApplyYInput);
        zPos = new NetworkProperty<float>(ApplyZInput);

        AddProperty("selectedControl", selectedControl);
        AddProperty("xPos", xPos);
        AddProperty("yPos", yPos);
        AddProperty("zPos", zPos);

        base.Awake();
    }

    protected override void Start()
    {
        base.Start();

        behaviorManager = BehaviorManager.instance;
        // The listener covers behavior objects loaded after Start, and the loop below covers those
        // already present, so every behavior object gets scanned.
        behaviorManager.importer.behaviorObjectLoaded.AddListener(AssignTransformControls);

        foreach (GameObject obj in behaviorManager.GetBehaviorObjects())
        {
            AssignTransformControls(obj);
        }

        AssignButtons();
    }

    private void AssignTransformControls(GameObject go)
    {
        // Searches the object and its children. The checks are independent ifs, so a later match
        // overwrites an earlier axis with the same name, and one object can fill several axes if
        // the configured names are equal.
        TransformControl[] linearAxes = go.GetComponentsInChildren<TransformControl>();
        foreach (TransformControl linearAxis in linearAxes)
        {
            if (linearAxis.gameObject.name == objNameXAxis)
            {
                xAxis = linearAxis;
            }
            if (linearAxis.gameObject.name == objNameYAxis)
            {
                yAxis = linearAxis;
            }
            if (linearAxis.gameObject.name == objNameZAxis)
            {
                zAxis = linearAxis;
            }
        }
    }

    private void ApplySelectedControl(string selection)
    {
  
    }

    /// <summary>
    /// Acts only if ownership is obtained. It resets the other two axis buttons so only the pressed
    /// one stays active, then publishes the selection. An unknown letter resets nothing but is
    /// still stored.
    /// </summary>
    private void SelectAxis(string selection)
    {
        if (TakeOwnership())
        {
            if (selection == "x")
            {
                yAxisButton.ResetButton();
                zAxisButton.ResetButton();
            }
            if (selection == "y")
            {
                xAxisButton.ResetButton();
                zAxisButton.ResetButton();
            }
            if (selection == "z")
            {
                xAxisButton.ResetButton();
                yAxisButton.ResetButton();
            }
            selectedControl.Set(selection);
        }
    }

    /// <summary>
    /// A step that would leave the inclusive [min, max] range is dropped, not clamped. For example,
    /// with max 10, value 9.8 and diff 0.5, the result 10.3 is refused and the axis stays at 9.8.
    /// </summary>
    public void SetRelativeAxisInput(float diff)
    {
        if (TakeOwnership())
        {
            if (selectedControl.Get() == "x")
            {
                float newPos = xAxis.GetValue() + diff;
                if (newPos > xAxis.GetMaxLimit() || newPos < xAxis.GetMinLimit())
                {
                    return;
                }
                xPos.Set(newPos);
            }
            if (selectedControl.Get() == "y")
            {
                float newPos = yAxis.GetValue() + diff;
                if (newPos > yAxis.GetMaxLimit() || newPos < yAxis.GetMinLimit())
                {
                    return;
                }
                yPos.Set(newPos);
            }
            if (selectedControl.Get() == "z")
            {
                float newPos = zAxis.GetValue() + diff;
                if (newPos > zAxis.GetMaxLimit() || newPos < zAxis.GetMinLimit())
                {
                    return;
                }
                zPos.Set(newPos);
            }
        }
    }

    /// <summary>
    /// Same range rule as the relative version, applied to the target value itself, and only for
    /// the currently selected axis.
    /// </summary>
    public void SetAbsoluteAxisInput(float pos)
    {
        if (TakeOwnership())
        {
            if (selectedControl.Get() == "x")
            {
                if (pos > xAxis.GetMaxLimit() || pos < xAxis.GetMinLimit())
                {
                    return;
                }
                xPos.Set(pos);
            }
            if (selectedControl.Get() == "y")
            {
                if (pos > yAxis.GetMaxLimit() || pos < yAxis.GetMinLimit())
                {
                    return;
                }
                yPos.Set(pos);
            }
            if (selectedControl.Get() == "z")
            {
                if (pos > zAxis.GetMaxLimit() || pos < zAxis.GetMinLimit())
                {
                    return;
                }
                zPos.Set(pos);
            }
        }
    }

    /// <summary>
    /// Ignores selectedControl and sets x, y, z in that order, stopping at the first out-of-range
    /// component. With x valid and y invalid, x is already published while y and z keep their old
    /// values.
    /// </summary>
    public void SetAbsoluteAxisInput(Vector3 pos)
    {
        if (TakeOwnership())
        {
            if (pos.x > xAxis.GetMaxLimit() || pos.x < xAxis.GetMinLimit())
            {
                return;
            }
            xPos.Set(pos.x);
            if (pos.y > yAxis.GetMaxLimit() || pos.y < yAxis.GetMinLimit())
            {
                return;
            }
            yPos.Set(pos.y);
            if (pos.z > zAxis.GetMaxLimit() || pos.z < zAxis.GetMinLimit())
            {
                return;
            }
            zPos.Set(pos.z);
            
        }
    }

    /// <summary>
    /// Reads the networked property values, not the TransformControls themselves.
    /// </summary>
    public Vector3 GetAbsluteAxisPos()
    {
        return new Vector3(xPos.Get(), yPos.Get(), zPos.Get());
    }

    private void ApplyXInput(float value)
    {
        ApplyInput(xAxis, value);
    }

    private void ApplyYInput(float value)
    {
        ApplyInput(yAxis, value);
    }

    private void ApplyZInput(float value)
    {
        ApplyInput(zAxis, value);
    }

    /// <summary>
    /// The guard covers updates that arrive before AssignTransformControls has found the matching
    /// axis.
    /// </summary>
    private void ApplyInput(TransformControl control, float value)
    {
        if (control == null)
        {
            return;
        }
        control.SetValue(value);
    }


    /// <summary>
    /// Each button is optional. Axis buttons select on buttonDown, while plus and minus step on
    /// every buttonHold event.
    /// </summary>
    private void AssignButtons()
    {
        if (xAxisButton != null)
        {
            xAxisButton.buttonDown.AddListener(() => { SelectAxis("x"); });
        }

        if (yAxisButton != null)
        {
            yAxisButton.buttonDown.AddListener(() => { SelectAxis("y"); });
        }

        if (zAxisButton != null)
        {
            zAxisButton.buttonDown.AddListener(() => { SelectAxis("z"); });
        }

        if (plusButton != null)
        {
            plusButton.buttonHold.AddListener(() => { SetRelativeAxisInput(speed); });
        }

        if (minusButton != null)
        {
            minusButton.buttonHold.AddListener(() => { SetRelativeAxisInput(-speed); });
        }
    }
}
