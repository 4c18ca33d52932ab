/*
 * Networked singleton that moves a machine's X, Y and Z axes and a Z rotation, either in clamped
 * relative steps on a selected axis or by absolute, range-checked targets. Public setters take
 * ownership and write a NetworkProperty; the property's callback given in Awake pushes the value
 * into the matching TransformControl. Awake must run first to build and register the properties,
 * and SetManualMovementAxisStates must bind the axes before relative input has any effect. After
 * moves and reference or mode changes, a (current, target) position pair is raised to a list view,
 * in machine or tool coordinates, optionally relative to a captured reference.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using TelneMex;
using IxsaRa;
using IxsaRa.Behavior;
using IxsaRa.StateMachines;
using IxsaRa.UI;
using UnityEngine.UI;

public class MachineMovement : NetworkObject
{
    public MicroscopeViewManager microscopeViewManager;

    public static MachineMovement instance { get; private set; }

    /// <summary>
    /// Axis that relative input acts on, chosen by the active state in SetManualMovementAxisStates;
    /// null means relative input is ignored.
    /// </summary>
    private TransformControl currentControlAxis;

    private TransformControl xAxis;
    private TransformControl yAxis;
    private TransformControl zAxis;
    private TransformControl zRotation;

    // specifies if the current axis can be moved manually, by default it is set to null which is interpreted as always being moveable
    private Condition manualControlCondition;

    // game objects for coordinate system visualization
    private GameObject tooltipGO;
    private GameObject eftGO;

    /// <summary>
    /// Points at whichever of xPos, yPos or zPos belongs to currentControlAxis, so one Set moves
    /// the selected axis.
    /// </summary>
    private NetworkProperty<float> currentPos;
    private NetworkProperty<float> xPos;
    private NetworkProperty<float> yPos;
    private NetworkProperty<float> zPos;
    private NetworkProperty<float> zRot;
    private NetworkProperty<float> stepIncrement;
    private NetworkProperty<Vector3> machineCoordSysRefPos;
    private NetworkProperty<Vector3> toolCoordSysRefPos;
    private NetworkProperty<bool> worldCoordSysEnabledFlag;
    private NetworkProperty<bool> diffModeEnabledFlag;

    /// <summary>
    /// Forward and backward steps move the selected axis by exactly one step increment with
    /// opposite sign.
    /// </summary>
    public void StepAxisForward()
    {
        SetRelativeAxisInput(GetStepIncrement());
    }
    public void StepAxisBackward()
    {
        SetRelativeAxisInput(-GetStepIncrement());
    }

    /// <summary>
    /// Scales the step increment, e.g. value 5 with the default 0.00001 moves 0.00005 before
    /// clamping.
    /// </summary>
    public void StepAxis(float value = 1.0f)
    {
        SetRelativeAxisInput(GetStepIncrement() * value);
    }

    /// <summary>
    /// Adds diff to the selected axis's current value and clamps it, doing nothing without a
    /// selected axis or while manualControlCondition is set and not met.
    /// </summary>
    public void SetRelativeAxisInput(float diff)
    {
        if (currentControlAxis != null)
        {
            if ((manualControlCondition == null || manualControlCondition.IsMet()))
            {
                if (currentControlAxis == zAxis)
                {
                    // The Z axis moves opposite to the input, so a diff of 0.001 on Z lowers its
                    // value by 0.001.
                    diff *= -1;
                }
                float position = currentControlAxis.GetValue() + diff;
                // Clamping keeps the result within the axis limits, e.g. value 0.499 plus 0.005
                // with max 0.5 gives 0.5 rather than 0.504.
                position = Mathf.Clamp(position, currentControlAxis.GetMinLimit(), currentControlAxis.GetMaxLimit());
                TakeOwnership();
                currentPos.Set(position);

                UpdateCoordSysVisualization();
            }
        }
    }

    /// <summary>
    /// Each component is checked against its own axis limits and only in-range components are
    /// written; an out-of-range X leaves xPos unchanged while Y and Z still update.
    /// </summary>
    public void SetAbsoluteInput(Vector3 pos)
    {
        if (xAxis == null || yAxis == null || zAxis == null)
        {
            Debug.LogError("No axis set for movement");
            return;
        }

        TakeOwnership();
        if (pos.x <= xAxis.GetMaxLimit() && pos.x >= xAxis.GetMinLimit())
        {
            xPos.Set(pos.x);
        }
        if (pos.y <= yAxis.GetMaxLimit() && pos.y >= yAxis.GetMinLimit())
        {
            yPos.Set(pos.y);
        }
        else
        {
            Debug.Log("Y out of range!!!");
        }
        if (pos.z <= zAxis.GetMaxLimit() && pos.z >= zAxis.GetMinLimit())
        {
            zPos.Set(pos.z);
        }

        UpdateCoordSysVisualization();
    }

    /// <summary>
    /// A rotation outside the limits is dropped without a message.
    /// </summary>
    public void SetAbsoluteRotation(float rot)
    {
        if (zRotation == null)
        {
            Debug.LogError("No axis set for rotation");
            return;
        }

        TakeOwnership();
        if (rot <= zRotation.GetMaxLimit() && rot >= zRotation.GetMinLimit())
        {
            zRot.Set(rot);
        }
    }

    /// <summary>
    /// Reads the synchronized properties, not the TransformControls, so this is the last value
    /// written to the network.
    /// </summary>
    public Vector3 GetAbsolutePos()
    {
        return new Vector3(xPos.Get(), yPos.Get(), zPos.Get());
    }
    public float GetAbsoluteRotation()
    {
        return zRot.Get();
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

    private void ApplyRotation(float value)
    {
        ApplyInput(zRotation, value);
    }

    /// <summary>
    /// Skips axes whose fixture has not been bound yet.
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
    /// Keeps one instance; a duplicate component destroys itself before creating any properties.
    /// </summary>
    protected override void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        instance = this;

        xPos = new NetworkProperty<float>(ApplyXInput);
        yPos = new NetworkProperty<float>(ApplyYInput);
        zPos = new NetworkProperty<float>(ApplyZInput);
        zRot = new NetworkProperty<float>(ApplyRotation);
        // Defaults: step increment 0.00001 and world coordinate mode on; the other properties
        // start with their type's default.
        stepIncrement = new NetworkProperty<float>(ApplyStepIncrement, 0.00001f);
        machineCoordSysRefPos = new NetworkProperty<Vector3>(ApplyMachineCoordSysRefPos);
        toolCoordSysRefPos = new NetworkProperty<Vector3>(ApplyToolCoordSysReferencePosition);
        worldCoordSysEnabledFlag = new NetworkProperty<bool>(ApplyWorldCoordSysEnabledFlag, true);
        diffModeEnabledFlag = new NetworkProperty<bool>(ApplyDiffModeEnabledFlag);

        // Properties are registered under these string keys before base.Awake runs.
        AddProperty("xPos", xPos);
        AddProperty("yPos", yPos);
        AddProperty("zPos", zPos);
        AddProperty("zRot", zRot);
        AddProperty("stepIncrement", stepIncrement);
        AddProperty("machineCoordSysRefPos", machineCoordSysRefPos);
        AddProperty("toolCoordSysRefPos", toolCoordSysRefPos);
        AddProperty("worldCoordSysEnabledFlag", worldCoordSysEnabledFlag);
        AddProperty("diffModeEnabledFlag", diffModeEnabledFlag);

        Fixture.Reference<TransformControl>("Spannsystem_RotationAxis_Behavior", control => zRotation = control);

        /* Coordinate system visualization */
        Fixture.Reference<PositionListView>("ListView_TooltippPoseInfo", delegate (PositionListView listView)
        {
            // The list view gets two entries, current first and target second.
            positionInfoChangedEvent.AddListener(delegate (Vector3 current, Vector3 target)
            {
                // Convert unit from m to ?m
                current *= 1000;
                target *= 1000;
                List<Vector3> posInfo = new List<Vector3>() { current, target };
                listView.TakeOwnership();
                listView.SetEntries(posInfo);
            });
        });

        Fixture.Reference<Button>("UIButton_CurrentPosition", button =>
        {
            button.onClick.AddListener(delegate ()
            {
                // Only in diff mode does this button capture the references: the machine reference
                // from the absolute position and the tool reference from the tool offset.
                if (GetDiffModeEnabledFlag())
                {
                    // Set machine coordinate system reference position to current absolute machine position
                    SetMachineCoordSysRefPos(GetAbsolutePos());

                    if (eftGO != null && tooltipGO != null)
                    {
                        // Tool offset is the reference point's world position minus the milling
                        // tip's, the same vector UpdateCoordSysVisualization shows in tool mode.
                        Vector3 currentToolRefPos = eftGO.transform.position - tooltipGO.transform.position;
                        SetToolCoordSysReferencePosition(currentToolRefPos);
                    }
                }
            });
        });

        Fixture.Reference<Button>("UIButton_TargetPosition", delegate (Button button0)
        {
            button0.onClick.AddListener(delegate ()
            {
                // Toggles diff mode, then updates this button's label and enables the
                // current-position button only while diff mode is on, so references can only be
                // captured in that mode.
                ToogleReferenceModeFlag();
                Fixture.Reference<Button>("UIButton_CurrentPosition", delegate (Button button1)
                {
                    if (GetDiffModeEnabledFlag())
                    {
                        button0.gameObject.GetComponent<UIButton>().SetText("Relativposition");
                        button1.gameObject.GetComponent<UIButton>().SetInteractable(true);
                    }
                    else
                    {
                        button0.gameObject.GetComponent<UIButton>().SetText("Zielposition");
                        button1.gameObject.GetComponent<UIButton>().SetInteractable(false);
                    }
                });
            });
        });

        Fixture.Reference("MillingTip", fixture => tooltipGO = fixture.gameObject);
        Fixture.Reference("MillingReferencePoint", fixture => eftGO = fixture.gameObject);

        Fixture.Reference<Button>("UIHorizontalImageButton_CoordSysToggle", button =>
        {
            button.onClick.AddListener(delegate ()
            {
                // The label switches between MKS and WKS to match the new world coordinate flag.
                ToogleWorldCoordSysEnabledFlag();
                if (GetWorldCoordSysEnabledFlag())
                {
                    button.gameObject.GetComponent<UIButton>().SetText("MKS");
                }
                else
                {
                    button.gameObject.GetComponent<UIButton>().SetText("WKS");
                }
            });
        });

        base.Awake();
    }

    public void SetStepIncrement(float value)
    {
        TakeOwnership();
        this.stepIncrement.Set(value);
    }
    /// <summary>
    /// The step size takes effect by being read through GetStepIncrement on each step, so nothing
    /// needs applying here.
    /// </summary>
    private void ApplyStepIncrement(float value)
    {
    }

    private float GetStepIncrement()
    {
        return this.stepIncrement.Get();
    }

    /// <summary>
    /// Binds the three linear axes and hooks each state so that entering it selects that axis and
    /// its position property for relative input.
    /// </summary>
    public void SetManualMovementAxisStates(State None, State X, State Y, State Z, Condition _manualControlCondition)
    {
        None.WhenActive(() =>
        {
            // try to work against some NetworkProperty locking issue by setting it explicitly to null in case the None axis is selected
            currentControlAxis = null;
            currentPos = null;
        });
        // A null condition lets manual movement always happen.
        this.manualControlCondition = _manualControlCondition;
        Fixture.Reference<TransformControl>("Restmontage_X_Schlitten_IL600_Behavior", control =>
        {
            // Storing the axis here also enables SetAbsoluteInput, which refuses to move until X,
            // Y and Z are all bound.
            xAxis = control;
            X.WhenActive(() =>
            {
                currentControlAxis = control;
                currentPos = xPos;
            });
        });
        Fixture.Reference<TransformControl>("Restmontage_stehend_Y-Schlitten_Behavior", control =>
        {
            yAxis = control;
            Y.WhenActive(() =>
            {
                currentControlAxis = control;
                currentPos = yPos;
            });
        });
        Fixture.Reference<TransformControl>("Montage_Abdeckung_Y-Achse_IL600_Behavior", control =>
        {
            zAxis = control;
            Z.WhenActive(() =>
            {
                currentControlAxis = control;
                currentPos = zPos;
            });
        });

    }

    /// <summary>
    /// Applying either reference refreshes the readout, so a new reference immediately changes the
    /// displayed target.
    /// </summary>
    public void SetMachineCoordSysRefPos(Vector3 vec)
    {
        TakeOwnership();
        machineCoordSysRefPos.Set(vec);
    }
    private void ApplyMachineCoordSysRefPos(Vector3 vec)
    {
        UpdateCoordSysVisualization();
    }
    private Vector3 GetMachineCoordSysRefPos()
    {
        return machineCoordSysRefPos.Get();
    }

    public void SetToolCoordSysReferencePosition(Vector3 vec)
    {
        TakeOwnership();
        toolCoordSysRefPos.Set(vec);
    }
    private void ApplyToolCoordSysReferencePosition(Vector3 vec)
    {
        UpdateCoordSysVisualization();
    }
    private Vector3 GetToolCoordSysReferencePosition()
    {
        return toolCoordSysRefPos.Get();
    }

    private void SetWorldCoordSysEnabledFlag(bool flag)
    {
        TakeOwnership();
        worldCoordSysEnabledFlag.Set(flag);
    }
    private void ApplyWorldCoordSysEnabledFlag(bool flag)
    {
        UpdateCoordSysVisualization();
    }
    private bool GetWorldCoordSysEnabledFlag()
    {
        return worldCoordSysEnabledFlag.Get();
    }
    /// <summary>
    /// Flips the world coordinate flag; applying it refreshes the readout.
    /// </summary>
    private void ToogleWorldCoordSysEnabledFlag()
    {
        SetWorldCoordSysEnabledFlag(GetWorldCoordSysEnabledFlag() ? false : true);
    }

    private void SetDiffModeEnabledFlag(bool flag)
    {
        TakeOwnership();
        diffModeEnabledFlag.Set(flag);
    }
    private void ApplyDiffModeEnabledFlag(bool flag)
    {
        UpdateCoordSysVisualization();
    }
    private bool GetDiffModeEnabledFlag()
    {
        return diffModeEnabledFlag.Get();
    }
    /// <summary>
    /// Flips diff mode; applying it refreshes the readout.
    /// </summary>
    private void ToogleReferenceModeFlag()
    {
        SetDiffModeEnabledFlag(GetDiffModeEnabledFlag() ? false : true);
    }

    /// <summary>
    /// Raised with (current, target); the handler added in Awake fills the position list view.
    /// </summary>
    private UnityEvent<Vector3, Vector3> positionInfoChangedEvent = new UnityEvent<Vector3, Vector3>();
    /// <summary>
    /// In world mode both values come from the absolute machine position; in diff mode the target
    /// becomes the position minus the machine reference, e.g. (0.1, 0.2, 0.05) minus (0.1, 0.15,
    /// 0.05) gives (0, 0.05, 0).
    /// </summary>
    public void UpdateCoordSysVisualization()
    {
        if (GetWorldCoordSysEnabledFlag())
        {
            Vector3 absolutePos = GetAbsolutePos();
            if (GetDiffModeEnabledFlag())
            {
                Vector3 differentialPos = absolutePos - GetMachineCoordSysRefPos();
                positionInfoChangedEvent.Invoke(absolutePos, differentialPos);
            }
            else
            {
                positionInfoChangedEvent.Invoke(absolutePos, absolutePos);
            }
        }
        else
        {
            // Tool mode needs both fixtures; without them nothing is raised and the view keeps its
            // previous entries.
            if (eftGO != null && tooltipGO != null)
            {
                Vector3 currentToolRefPos = eftGO.transform.position - tooltipGO.transform.position;
                if (GetDiffModeEnabledFlag())
                {
                    // In diff mode the target is the current tool offset minus the captured tool
                    // reference.
                    Vector3 differentialPos = currentToolRefPos - GetToolCoordSysReferencePosition();
                    positionInfoChangedEvent.Invoke(currentToolRefPos, differentialPos);
                }
                else
                {
                    positionInfoChangedEvent.Invoke(currentToolRefPos, currentToolRefPos);
                }
            }
        }
    }
}
