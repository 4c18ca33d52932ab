/*
 * Builds, in Awake, networked state machines for a simulated machine control panel and wires scene
 * fixtures to them. Each NetworkStatefulEntity gets named States, and helper methods use
 * Fixture.Reference callbacks to connect buttons, lights, docking slots and UI elements. Button
 * presses and docking-slot events drive transitions, guarded by conditions on other entities'
 * active states, while lights, slot locks and UI react through WhenActive/WhenInactive handlers.
 * Events from programManager are mapped onto a ProgramRuntime entity. Every entity is added to
 * parts, which Update walks each frame after ConditionObserverTrigger.UpdateObservers to write a
 * debug listing. EnableLubricantNozzle and SetMeasurmentCameraPostureState use fields that only
 * Awake assigns, so calling them before Awake throws a NullReferenceException.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using TelneMex;
using IxsaRa.StateMachines;
using TMPro;
using IxsaRa.Core;
using IxsaRa.UI;
using IxsaRa;
using static IxsaRa.StateMachines.StateEnteredTrigger;

public class MachineStates : MonoBehaviour
{

    /// <summary>
    /// Singleton handle, set by the first Awake to run; later instances destroy their own component
    /// instead of replacing it.
    /// </summary>
    public static MachineStates instance { get; private set; }
    /// <summary>
    /// Wires a fixture's ControlLight to a state once Fixture.Reference resolves it: entering the
    /// state sets whenActive_LightMode, leaving it sets whenInactive_LightMode. Passing null for
    /// the inactive mode registers no leave handler, so the light keeps whatever mode was last set.
    /// This lets several states of one entity share a light, each setting its own mode on entry.
    /// </summary>
    private void AddStateLight(State state, string fixtureName, ControlLight.LightMode whenActive_LightMode = ControlLight.LightMode.ON, ControlLight.LightMode? whenInactive_LightMode = ControlLight.LightMode.OFF)
    {
        Fixture.Reference<ControlLight>(fixtureName, (light) =>
        {
            state.WhenActive(() =>
            {
                light.SetState(whenActive_LightMode);
            });

            if (whenInactive_LightMode != null)
            {
                state.WhenInactive(() =>
                {
                    light.SetState((ControlLight.LightMode)whenInactive_LightMode);
                });
            }
        });
    }

    /// <summary>
    /// A ControlLight on the button's GameObject is optional; without one, nothing is wired. The
    /// light follows the physical press: buttonDown turns it ON and buttonReset turns it OFF,
    /// independent of any state machine.
    /// </summary>
    private void AddSimplePushButtonLight(string fixtureName)
    {
        Fixture.Reference<Button3dInteraction>(fixtureName, (button) =>
        {
            var light = button.gameObject.GetComponent<ControlLight>();
            if (light != null)
            {
                button.buttonDown.AddListener(() =>
                {
                    light.SetState(ControlLight.LightMode.ON);
                });

                button.buttonReset.AddListener(() =>
                {
                    light.SetState(ControlLight.LightMode.OFF);
                });
            }
        });
    }

    /// <summary>
    /// On buttonDown, fires a Transition to toState, gated by condition, but only while fromState
    /// is active. Passing State.AnyState as fromState lets the button act from whatever state the
    /// entity is in, as the X/Y/Z axis buttons do.
    /// </summary>
    private void AddTransitionButton(State fromState, string fixtureName, State toState, Condition condition = null)
    {
        Fixture.Reference<Button3dInteraction>(fixtureName, (button) =>
        {
            new IxsaRa.StateMachines.UnityEventTrigger(fromState, button.buttonDown, new IxsaRa.StateMachines.Transition(toState, condition));
        });
    }

    /// <summary>
    /// Registers two triggers on the same buttonDown event, one from each side, so every press
    /// flips between the two states. Each direction has its own condition. For example, DoorLock
    /// needs both doors closed to lock but passes no condition for unlocking.
    /// </summary>
    private void AddToggleButton(State fromState, string fixtureName, State toState, Condition forwardCondition = null, Condition backwardCondition = null)
    {
        Fixture.Reference<Button3dInteraction>(fixtureName, (button) =>
        {
            new IxsaRa.StateMachines.UnityEventTrigger(fromState, button.buttonDown, new IxsaRa.StateMachines.Transition(toState, forwardCondition));
            new IxsaRa.StateMachines.UnityEventTrigger(toState, button.buttonDown, new IxsaRa.StateMachines.Transition(fromState, backwardCondition));
        });
    }

    /// <summary>
    /// Maps a docking slot's object id onto an attached/detached state pair. A null or empty id
    /// means the slot was emptied and only moves attachedState to detachedState. An id equal to
    /// objectName only moves detachedState to attachedState. Any other id, or a repeat event when
    /// the target state is already active, changes nothing. The comparison is an exact string
    /// match.
    /// </summary>
    private void AddObjectInDockingSlotTrigger(string slotName, string objectName, State attachedState, State detachedState, Condition condition = null)
    {
        Fixture.Reference<NetworkDockingSlot>(slotName, (slot) =>
        {
            slot.onDockedObjectIdChanged.AddListener((id) =>
            {
                // Transitions go through the state's own entity, so the helper needs no entity
                // parameter.
                if (attachedState.isActive && String.IsNullOrEmpty(id))
                {
                    detachedState.entity.Transition(detachedState);
                }
                else if (detachedState.isActive && id == objectName)
                {
                    attachedState.entity.Transition(attachedState);
                }
            });
        });
    }
    /// <summary>
    /// Keeps the slot locked exactly while the given state is active. Several states or several
    /// slots can be combined by calling this more than once, as with both door slots under
    /// DoorLock_Locked.
    /// </summary>
    private void AddDraggingSlotLock(State state, string fixtureName)
    {
        Fixture.Reference<NetworkDockingSlot>(fixtureName, (slot) =>
        {
            state.WhenActive(() => slot.SetLockedState(true));
            state.WhenInactive(() => slot.SetLockedState(false));
        });
    }

    /// <summary>
    /// Translates ProgramRuntime.Program.State values into transitions of the four given states.
    /// WAITING maps to the paused state, and any value not listed is ignored.
    /// </summary>
    private void AddProgramStateListener(State program_Disabled, State program_Paused, State program_Running, State program_Finished)
    {
        programManager.programStateChangedEvent.AddListener((state) =>
        {
            if (state == ProgramRuntime.Program.State.DISABLED)
            {
                program_Disabled.entity.Transition(program_Disabled);
            }
            else if (state == ProgramRuntime.Program.State.WAITING)
            {
                program_Paused.entity.Transition(program_Paused);
            }
            else if (state == ProgramRuntime.Program.State.RUNNING)
            {
                program_Running.entity.Transition(program_Running);
            }
            else if (state == ProgramRuntime.Program.State.FINISHED)
            {
                program_Finished.entity.Transition(program_Finished);
            }
        });
    }

    protected void Awake()
    {
        // The first instance stays registered. A later duplicate has its component destroyed, and
        // this Awake stops there.
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        else
        {
            instance = this;
        }

        // Each block below follows one pattern: create an entity, add it to parts so Update lists
        // it, then create its states.
        var PowerState = NetworkStatefulEntity.Create("PowerState");
        parts.Add(PowerState);
        var Power_Off = new State(PowerState, "Off");
        var Power_StartingUp = new State(PowerState, "StartingUp");
        var Power_On = new State(PowerState, "On");

        // Pressing power-on only acts from Off. It enters StartingUp and starts a coroutine that
        // moves to On one second later. The coroutine is a local function inside the callback, so
        // it captures the states and entity.
        Fixture.Reference<Button3dInteraction>("button_PowerOn", (Button3dInteraction button) =>
        {
            button.buttonDown.AddListener(() =>
            {
                if (Power_Off.isActive)
                {
                    PowerState.Transition(Power_StartingUp);
                    StartCoroutine(StartingUpCoroutine());
                }
            });
            IEnumerator StartingUpCoroutine()
            {
                yield return new WaitForSeconds(1f);
                // Re-checked after the wait because power-off may have been pressed during that
                // second. Without this check, the coroutine would switch the machine back on.
                if (Power_StartingUp.isActive)
                {
                    PowerState.Transition(Power_On);
                }
            }
        });

        Fixture.Reference<Button3dInteraction>("button_PowerOff", (Button3dInteraction button) =>
        {
            button.buttonDown.AddListener(() =>
            {
                // Power-off acts from StartingUp as well as On, which is what cancels a pending
                // start-up.
                if (!Power_Off.isActive)
                {
                    PowerState.Transition(Power_Off);
                }
            });
        });

        // The power-on button stays lit through both StartingUp and On, so it lights as soon as it
        // is pressed.
        AddStateLight(Power_StartingUp, "button_PowerOn", ControlLight.LightMode.ON, ControlLight.LightMode.OFF);
        AddStateLight(Power_On, "button_PowerOn", ControlLight.LightMode.ON, ControlLight.LightMode.OFF);
        AddStateLight(Power_Off, "button_PowerOff", ControlLight.LightMode.ON, ControlLight.LightMode.OFF);

        // Shared condition object, reused by most buttons below to require the machine to be fully
        // On, not just StartingUp.
        var Power_IsOn = new StateIsActiveCondition(Power_On);

        var Achsregelung = NetworkStatefulEntity.Create("AchsregelungState");
        parts.Add(Achsregelung);
        var Achsregelung_Off = new State(Achsregelung, "Off");
        var Achsregelung_On = new State(Achsregelung, "On");

        // Only switching Achsregelung on requires power; switching it off has no condition.
        AddToggleButton(Achsregelung_Off, "button_Achsregelung", Achsregelung_On, Power_IsOn);
        AddStateLight(Achsregelung_On, "button_Achsregelung", ControlLight.LightMode.ON, ControlLight.LightMode.OFF);
        var Achsregelung_IsOn = new StateIsActiveCondition(Achsregelung_On);
        // Entering Power_Off forces Achsregelung back to Off from whatever state it is in. The
        // same pattern is used below for the hand wheel, the manual axis and the lubricant nozzle.
        new IxsaRa.StateMachines.StateEnteredTrigger(State.AnyState, Power_Off, new IxsaRa.StateMachines.Transition(Achsregelung_Off));

        var SlidedoorAClosureState = NetworkStatefulEntity.Create("SlidedoorA_ClosureState");
        parts.Add(SlidedoorAClosureState);
        var SlidedoorA_Closed = new State(SlidedoorAClosureState, "Closed");
        var SlidedoorA_Open = new State(SlidedoorAClosureState, "Open");

        // Door A counts as closed while the object named Tuer_A is docked in DS_Tuer_A_closed.
        // Door B below uses the same check with its own slot and object.
        AddObjectInDockingSlotTrigger("DS_Tuer_A_closed", "Tuer_A", SlidedoorA_Closed, SlidedoorA_Open);
        StateIsActiveCondition SlidedoorA_ClosedCondition = new StateIsActiveCondition(SlidedoorA_Closed);

        var SlidedoorBClosureState = NetworkStatefulEntity.Create("SlidedoorB_ClosureState");
        parts.Add(SlidedoorBClosureState);
        var SlidedoorB_Open = new State(SlidedoorBClosureState, "Open");
        var SlidedoorB_Closed = new State(SlidedoorBClosureState, "Closed");

        AddObjectInDockingSlotTrigger("DS_Tuer_B_closed", "Tuer_B", SlidedoorB_Closed, SlidedoorB_Open);
        StateIsActiveCondition SlidedoorB_ClosedCondition = new StateIsActiveCondition(SlidedoorB_Closed);

        var DoorLock = NetworkStatefulEntity.Create("DoorLock");
        parts.Add(DoorLock);
        var DoorLock_Locked = new State(DoorLock, "Locked");
        var DoorLock_Unlocked = new State(DoorLock, "Unlocked");

        // Locking requires both doors closed (ConditionAndList of both), while unlocking is
        // unconditional.
        AddToggleButton(DoorLock_Unlocked, "button_DoorLock", DoorLock_Locked, new ConditionAndList(SlidedoorA_ClosedCondition, SlidedoorB_ClosedCondition));
        // While locked, both door slots are locked, so a closed door cannot be pulled out.
        AddDraggingSlotLock(DoorLock_Locked, "DS_Tuer_A_closed");
        AddDraggingSlotLock(DoorLock_Locked, "DS_Tuer_B_closed");

        var DoorLockIsLocked = new StateIsActiveCondition(DoorLock_Locked);
        // Visual feedback only: the LockKey transform is turned 90 degrees about Y while locked
        // and back to 0 when unlocked.
        Fixture.Reference<Transform>("LockKey", (key) =>
        {
            DoorLock_Locked.WhenActive(() => key.localRotation = Quaternion.Euler(0f, 90f, 0f));
            DoorLock_Unlocked.WhenActive(() => key.localRotation = Quaternion.Euler(0f, 0f, 0f));
        });

        var OperationModeEntity = NetworkStatefulEntity.Create("OperationMode");
        parts.Add(OperationModeEntity);
        var OperationMode_Automatic = new State(OperationModeEntity, "Automatic");
        var OperationMode_Manual = new State(OperationModeEntity, "Manual");

        // The callback parameter is a UIText despite its name. The header text and icon are driven
        // only by which mode is entered.
        Fixture.Reference<UIText>("ControlModeHeaderText", (button) =>
        {
            OperationMode_Manual.WhenActive(() => button.SetText("Handbetrieb"));
            OperationMode_Automatic.WhenActive(() => button.SetText("Automatik"));
        });

        Fixture.Reference<UIImage>("ControlModeHeaderImage", (image) =>
        {
            OperationMode_Manual.WhenActive(() => image.SetImage("UIIcons/a_wheel"));
            OperationMode_Automatic.WhenActive(() => image.SetImage("UIIcons/a_activity"));
        });
        Fixture.Reference<AnzeigeButtonsHandler>("AnzeigeButtonsPanel", (AnzeigeButtonsPanelHandler) =>
        {
            OperationMode_Manual.WhenActive(() => AnzeigeButtonsPanelHandler.AnzeigeSpeedButtonsHandler(true));
            OperationMode_Automatic.WhenActive(() => AnzeigeButtonsPanelHandler.AnzeigeSpeedButtonsHandler(false));
        });


        var OperationMode_IsManual = new StateIsActiveCondition(OperationMode_Manual);
        var OperationMode_IsAutomatic = new StateIsActiveCondition(OperationMode_Automatic);
        // Each mode button only leaves the other mode, so pressing the button for the mode that is
        // already active does nothing. Both directions require power On.
        AddTransitionButton(OperationMode_Manual, "button_AutomaticOperation", OperationMode_Automatic, Power_IsOn);
        AddStateLight(OperationMode_Automatic, "button_AutomaticOperation", ControlLight.LightMode.ON, ControlLight.LightMode.OFF);
        AddTransitionButton(OperationMode_Automatic, "button_ManualOperation", OperationMode_Manual, Power_IsOn);
        AddStateLight(OperationMode_Manual, "button_ManualOperation", ControlLight.LightMode.ON, ControlLight.LightMode.OFF);

        var TurningWheelMode = NetworkStatefulEntity.Create("TurningWheelMode");
        parts.Add(TurningWheelMode);
        var TurningWheelMode_Off = new State(TurningWheelMode, "Off");
        var TurningWheelMode_On = new State(TurningWheelMode, "On");
        // The hand wheel mode can only be toggled on or off while in Manual mode with power On.
        AddToggleButton(TurningWheelMode_Off, "button_Handrad", TurningWheelMode_On, new ConditionAndList(OperationMode_IsManual, Power_IsOn));
        AddStateLight(TurningWheelMode_On, "button_Handrad", ControlLight.LightMode.ON, ControlLight.LightMode.OFF);
        // Switching to Automatic or powering off drops hand wheel mode, so the wheel can never
        // move the axis in those states.
        new IxsaRa.StateMachines.StateEnteredTrigger(State.AnyState, OperationMode_Automatic, new IxsaRa.StateMachines.Transition(TurningWheelMode_Off));
        new IxsaRa.StateMachines.StateEnteredTrigger(State.AnyState, Power_Off, new IxsaRa.StateMachines.Transition(TurningWheelMode_Off));

        // Plus and Minus combine a press-following light with a single axis step per buttonDown.
        // These steps are not gated by any state here.
        AddSimplePushButtonLight("button_Plus");
        Fixture.Reference<Button3dInteraction>("button_Plus", (button) =>
        {
            button.buttonDown.AddListener(machineMovement.StepAxisForward);
        });
        AddSimplePushButtonLight("button_Minus");
        Fixture.Reference<Button3dInteraction>("button_Minus", (button) =>
        {
            button.buttonDown.AddListener(machineMovement.StepAxisBackward);
        });

        var AEinfahrteilOnMicroscope = NetworkStatefulEntity.Create("EinfahrteilOnMicroscopeState");
        parts.Add(AEinfahrteilOnMicroscope);
        var EinfahrteilOnMicroscopeState_Detached = new State(AEinfahrteilOnMicroscope, "Detached");
        var EinfahrteilOnMicroscopeState_Attached = new State(AEinfahrteilOnMicroscope, "Attached");

        AddObjectInDockingSlotTrigger("DS_Mikroskoparbeitsplatz_Einfahrteil", "EFT_IL600_flat_pin", EinfahrteilOnMicroscopeState_Attached, EinfahrteilOnMicroscopeState_Detached);

        // The Quiz object is shown only while the part named EFT_IL600_flat_pin sits in the
        // microscope slot, and hidden again when it is removed.
        Fixture.Reference("Quiz", (go) =>
        {
            EinfahrteilOnMicroscopeState_Attached.WhenActive(() => go.gameObject.SetActive(true));
            EinfahrteilOnMicroscopeState_Detached.WhenActive(() => go.gameObject.SetActive(false));
        });



        Fixture.Reference<RotationKnobHandle>("MovementWheel", (knob) =>
        {
            // Each wheel rotation delta is scaled by 1/3.6 before stepping the axis; for example,
            // 36 degrees becomes StepAxis(10). Deltas are dropped entirely unless hand wheel mode
            // is On.
            knob.diffAngleEvent.AddListener(angle =>
        {
            if (TurningWheelMode_On.isActive)
            {
                machineMovement.StepAxis(angle / 3.6f);
            }
        });
        });

        var ManualMovementAxisEntity = NetworkStatefulEntity.Create("ManualMovementAxis");
        parts.Add(ManualMovementAxisEntity);
        var ManualMovementAxis_None = new State(ManualMovementAxisEntity, "None");
        var ManualMovementAxis_X = new State(ManualMovementAxisEntity, "X");
        var ManualMovementAxis_Y = new State(ManualMovementAxisEntity, "Y");
        var ManualMovementAxis_Z = new State(ManualMovementAxisEntity, "Z");
        // The axis states and the manual-mode condition are handed to MachineMovement. The
        // selection itself is driven by the X/Y/Z buttons below.
        machineMovement.SetManualMovementAxisStates(ManualMovementAxis_None, ManualMovementAxis_X, ManualMovementAxis_Y, ManualMovementAxis_Z, OperationMode_IsManual);


        // Powering off clears the axis selection back to None.
        new IxsaRa.StateMachines.StateEnteredTrigger(State.AnyState, Power_Off, new IxsaRa.StateMachines.Transition(ManualMovementAxis_None));

        AddStateLight(ManualMovementAxis_X, "button_X", ControlLight.LightMode.BLINK);
        // Each axis button can select its axis from any current axis state, but only in Manual
        // mode with power On and Achsregelung On. The selected axis button blinks, and the default
        // OFF inactive mode darkens the one left behind.
        AddTransitionButton(State.AnyState, "button_X", ManualMovementAxis_X, new ConditionAndList(OperationMode_IsManual, Power_IsOn, Achsregelung_IsOn));

        AddStateLight(ManualMovementAxis_Y, "button_Y", ControlLight.LightMode.BLINK);
        AddTransitionButton(State.AnyState, "button_Y", ManualMovementAxis_Y, new ConditionAndList(OperationMode_IsManual, Power_IsOn, Achsregelung_IsOn));

        AddStateLight(ManualMovementAxis_Z, "button_Z", ControlLight.LightMode.BLINK);
        AddTransitionButton(State.AnyState, "button_Z", ManualMovementAxis_Z, new ConditionAndList(OperationMode_IsManual, Power_IsOn, Achsregelung_IsOn));


        var Program = NetworkStatefulEntity.Create("Program");
        parts.Add(Program);
        var Program_Unselected = new State(Program, "Unselected");
        var Program_Selected = new State(Program, "Selected");

        // An index of -1 means no program is selected; any other index counts as Selected.
        programManager.selectedProgramChangedEvent.AddListener((idx) =>
        {
            if (idx == -1)
                Program.Transition(Program_Unselected);
            else
                Program.Transition(Program_Selected);
        });

        var ProgramRuntimeState = NetworkStatefulEntity.Create("ProgramRuntime");
        parts.Add(ProgramRuntimeState);
        var ProgramRuntime_Disabled = new State(ProgramRuntimeState, "Disabled");
        var ProgramRuntime_Paused = new State(ProgramRuntimeState, "Pause");
        var ProgramRuntime_Running = new State(ProgramRuntimeState, "Running");
        var ProgramRuntime_Finished = new State(ProgramRuntimeState, "Finished");

        AddProgramStateListener(ProgramRuntime_Disabled, ProgramRuntime_Paused, ProgramRuntime_Running, ProgramRuntime_Finished);


        // All four runtime states share the start button's light and pass null for the inactive
        // mode, so each entry sets the light outright. For example, Running to Paused goes from ON
        // to BLINK.
        AddStateLight(ProgramRuntime_Disabled, "button_ProgramStart", ControlLight.LightMode.OFF, null);
        AddStateLight(ProgramRuntime_Paused, "button_ProgramStart", ControlLight.LightMode.BLINK, null);
        AddStateLight(ProgramRuntime_Running, "button_ProgramStart", ControlLight.LightMode.ON, null);
        AddStateLight(ProgramRuntime_Finished, "button_ProgramStart", ControlLight.LightMode.OFF, null);

        Fixture.Reference<Button3dInteraction>("button_ProgramStart", (button) =>
        {
            button.buttonDown.AddListener(() =>
            {
                // Start is ignored while already running. Otherwise it requires power On,
                // Achsregelung On, the door locked and Automatic mode. Stop and Reset below have
                // no guard.
                if (!ProgramRuntime_Running.isActive
                && Power_IsOn.IsMet() && Achsregelung_IsOn.IsMet()
                && DoorLockIsLocked.IsMet() && OperationMode_IsAutomatic.IsMet())
                {
                    programManager.StartProgram();
                }
            });
        });

        Fixture.Reference<Button3dInteraction>("button_ProgramStop", (button) =>
        {
            button.buttonDown.AddListener(() =>
            {
                programManager.StopProgram();
            });
        });

        Fixture.Reference<Button3dInteraction>("button_ProgramReset", (button) =>
        {
            button.buttonDown.AddListener(() =>
            {
                programManager.ResetProgram();
            });
        });

        // The constructed object is not stored, so it stays in effect only through whatever its
        // constructor registers with the states it is given.
        new AllStatesActive(new List<State>() { OperationMode_Automatic, Power_On, Program_Selected }, ProgramRuntime_Paused, ProgramRuntime_Disabled);

        var Card = NetworkStatefulEntity.Create("Card");
        parts.Add(Card);
        var Card_Detached = new State(Card, "Detached");
        var Card_Attached = new State(Card, "Attached");

        // The card counts as attached only while the object named Kaertchen is docked in
        // DS_Messkamera.
        AddObjectInDockingSlotTrigger("DS_Messkamera", "Kaertchen", Card_Attached, Card_Detached);

        var MeasurementCameraStateMachine = NetworkStatefulEntity.Create("MeasurementCamera");
        parts.Add(MeasurementCameraStateMachine);
        var MeasurementCameraState_Attached = new State(MeasurementCameraStateMachine, "Attached");
        var MeasurementCameraState_Detached = new State(MeasurementCameraStateMachine, "Detached");

        AddObjectInDockingSlotTrigger("DS_Y_Schlitten_2", "Messkamera", MeasurementCameraState_Attached, MeasurementCameraState_Detached);

        var MeasurementCameraPowerConnectorCover = NetworkStatefulEntity.Create("MeasurementCameraPowerConnectorCover");
        parts.Add(MeasurementCameraPowerConnectorCover);
        var MeasurementCameraPowerConnectorCover_Closed = new State(MeasurementCameraPowerConnectorCover, "Closed");
        var MeasurementCameraPowerConnectorCover_Open = new State(MeasurementCameraPowerConnectorCover, "Open");

        // The cover and the plug watch the same slot with different object names. Each pair reacts
        // only to its own name or to an emptied slot, so one object's id leaves the other pair
        // unchanged.
        AddObjectInDockingSlotTrigger("DS_LargeCameraPowerplugCover_Closed", "Camera_socket_cover", MeasurementCameraPowerConnectorCover_Closed, MeasurementCameraPowerConnectorCover_Open);

        var MeasurementCameraPowerplug = NetworkStatefulEntity.Create("MeasurementCameraPowerplug");
        parts.Add(MeasurementCameraPowerplug);
        var MeasurementCameraPowerplug_Detached = new State(MeasurementCameraPowerplug, "Detached");
        var MeasurementCameraPowerplug_Attached = new State(MeasurementCameraPowerplug, "Attached");

        AddObjectInDockingSlotTrigger("DS_LargeCameraPowerplugCover_Closed", "Camera_plug", MeasurementCameraPowerplug_Attached, MeasurementCameraPowerplug_Detached);

        // The blue focus light is on exactly while the camera plug state is Attached.
        Fixture.Reference("BlueFocusLight", (light) =>
        {
            MeasurementCameraPowerplug_Attached.WhenActive(() => light.gameObject.SetActive(true));
            MeasurementCameraPowerplug_Attached.WhenInactive(() => light.gameObject.SetActive(false));
        });


        var MainShaftSlotLock = NetworkStatefulEntity.Create("MainShaftSlotLock");
        parts.Add(MainShaftSlotLock);
        var MainShaftSlotLock_Unlocked = new State(MainShaftSlotLock, "Unlocked");
        var MainShaftSlotLock_Locked = new State(MainShaftSlotLock, "Locked");

        // Both locking and unlocking require power On. The four slot-lock blocks below differ only
        // in names and slots.
        AddToggleButton(MainShaftSlotLock_Unlocked, "button_Hauptspindelspannsystem", MainShaftSlotLock_Locked, Power_IsOn, Power_IsOn);

        AddStateLight(MainShaftSlotLock_Unlocked, "button_Hauptspindelspannsystem", ControlLight.LightMode.BLINK);
        AddStateLight(MainShaftSlotLock_Locked, "button_Hauptspindelspannsystem", ControlLight.LightMode.ON);

        AddDraggingSlotLock(MainShaftSlotLock_Locked, "DS_Y_Schlitten_2");
        // Forced into Locked during setup so the slot starts locked. The other slot locks below
        // repeat this step.
        MainShaftSlotLock.Transition(MainShaftSlotLock_Locked);

        var HilfsystemSlotLock = NetworkStatefulEntity.Create("HilfsystemSlotLock");
        parts.Add(HilfsystemSlotLock);
        var HilfsystemSlotLock_Unlocked = new State(HilfsystemSlotLock, "Unlocked");
        var HilfsystemSlotLock_Locked = new State(HilfsystemSlotLock, "Locked");

        AddToggleButton(HilfsystemSlotLock_Unlocked, "button_Hilfsystemspannsystem", HilfsystemSlotLock_Locked, Power_IsOn, Power_IsOn);

        AddStateLight(HilfsystemSlotLock_Unlocked, "button_Hilfsystemspannsystem", ControlLight.LightMode.BLINK);
        AddStateLight(HilfsystemSlotLock_Locked, "button_Hilfsystemspannsystem", ControlLight.LightMode.ON);

        AddDraggingSlotLock(HilfsystemSlotLock_Locked, "DS_Hilfssystem");
        HilfsystemSlotLock.Transition(HilfsystemSlotLock_Locked);

        var ToolTableSlotLock_2 = NetworkStatefulEntity.Create("ToolTableSlot2Lock");
        parts.Add(ToolTableSlotLock_2);
        var ToolTableSlot2Lock_Unlocked = new State(ToolTableSlotLock_2, "Unlocked");
        var ToolTableSlot2Lock_Locked = new State(ToolTableSlotLock_2, "Locked");

        AddToggleButton(ToolTableSlot2Lock_Unlocked, "button_Nullpunktspannsystem2", ToolTableSlot2Lock_Locked, Power_IsOn, Power_IsOn);

        AddStateLight(ToolTableSlot2Lock_Unlocked, "button_Nullpunktspannsystem2", ControlLight.LightMode.BLINK);
        AddStateLight(ToolTableSlot2Lock_Locked, "button_Nullpunktspannsystem2", ControlLight.LightMode.ON);

        AddDraggingSlotLock(ToolTableSlot2Lock_Locked, "DS_Nullpunktspannsystem2_front");
        ToolTableSlotLock_2.Transition(ToolTableSlot2Lock_Locked);

        var ToolTableSlotLock_3 = NetworkStatefulEntity.Create("ToolTableSlot3Lock");
        parts.Add(ToolTableSlotLock_3);
        var ToolTableSlot3Lock_Unlocked = new State(ToolTableSlotLock_3, "Unlocked");
        var ToolTableSlot3Lock_Locked = new State(ToolTableSlotLock_3, "Locked");

        AddToggleButton(ToolTableSlot3Lock_Unlocked, "button_Nullpunktspannsystem3", ToolTableSlot3Lock_Locked, Power_IsOn, Power_IsOn);

        AddStateLight(ToolTableSlot3Lock_Unlocked, "button_Nullpunktspannsystem3", ControlLight.LightMode.BLINK);
        AddStateLight(ToolTableSlot3Lock_Locked, "button_Nullpunktspannsystem3", ControlLight.LightMode.ON);

        AddDraggingSlotLock(ToolTableSlot3Lock_Locked, "DS_Nullpunktspannsystem3");
        ToolTableSlotLock_3.Transition(ToolTableSlot3Lock_Locked);

        var ToolTableSlotLock_4 = NetworkStatefulEntity.Create("ToolTableSlot4Lock");
        parts.Add(ToolTableSlotLock_4);
        var ToolTableSlot4Lock_Unlocked = new State(ToolTableSlotLock_4, "Unlocked");
        var ToolTableSlot4Lock_Locked = new State(ToolTableSlotLock_4, "Locked");

        AddToggleButton(ToolTableSlot4Lock_Unlocked, "button_Nullpunktspannsystem4", ToolTableSlot4Lock_Locked, Power_IsOn, Power_IsOn);

        AddStateLight(ToolTableSlot4Lock_Unlocked, "button_Nullpunktspannsystem4", ControlLight.LightMode.BLINK);
        AddStateLight(ToolTableSlot4Lock_Locked, "button_Nullpunktspannsystem4", ControlLight.LightMode.ON);

        AddDraggingSlotLock(ToolTableSlot4Lock_Locked, "DS_Nullpunktspannsystem4");
        ToolTableSlotLock_4.Transition(ToolTableSlot4Lock_Locked);

        // Stored in fields, not locals, because EnableLubricantNozzle needs these objects after
        // Awake has returned.
        LubricantNozzle = NetworkStatefulEntity.Create("LubricantNozzle");
        parts.Add(LubricantNozzle);
        LubricantNozzle_Stopped = new State(LubricantNozzle, "Stopped");
        LubricantNozzle_Running = new State(LubricantNozzle, "Running");

        // Only starting the nozzle from its button requires power; stopping it does not.
        AddToggleButton(LubricantNozzle_Stopped, "button_LubricantNozzle", LubricantNozzle_Running, Power_IsOn);

        AddStateLight(LubricantNozzle_Running, "button_LubricantNozzle", ControlLight.LightMode.ON, ControlLight.LightMode.OFF);

        // Particle emission follows the Running state in both directions.
        Fixture.Reference<LubricantNozzle>("LubricantNozzleTip", (nozzle) =>
        {
            LubricantNozzle_Running.WhenActive(() => nozzle.RunParticleSystem(true));
            LubricantNozzle_Running.WhenInactive(() => nozzle.RunParticleSystem(false));
        });

        new StateEnteredTrigger(State.AnyState, Power_Off, new Transition(LubricantNozzle_Stopped));

        // Stored in fields for SetMeasurmentCameraPostureState. This entity is changed only
        // through that method, since no button is wired to it here.
        LargeMeasurementCamera = NetworkStatefulEntity.Create("LargeMeasurementCamera");
        parts.Add(LargeMeasurementCamera);
        LargeMeasurementCamera_Topview = new State(LargeMeasurementCamera, "Topview");
        LargeMeasurementCamera_Sideview = new State(LargeMeasurementCamera, "Sideview");


        // Top view shows the XZ plane and side view shows the YZ plane.
        Fixture.Reference<MicroscopeViewManager>("MicroscopeViewManager", (microscope) =>
        {
            LargeMeasurementCamera_Topview.WhenActive(() => microscope.ChangeViewedImage(MicroscopeViewManager.ViewedPlane.XZ));
            LargeMeasurementCamera_Sideview.WhenActive(() => microscope.ChangeViewedImage(MicroscopeViewManager.ViewedPlane.YZ));

        });
    }
    /// <summary>
    /// Calls Transition directly, without the Power_IsOn condition that the nozzle button uses.
    /// </summary>
    public void EnableLubricantNozzle(bool flag)
    {
        if (flag)
        {
            LubricantNozzle_Running.entity.Transition(LubricantNozzle_Running);
        }
        else
        {
            LubricantNozzle_Stopped.entity.Transition(LubricantNozzle_Stopped);
        }
    }

    /// <summary>
    /// Zero selects the top view and one the side view. Any other value leaves the camera state
    /// unchanged.
    /// </summary>
    public void SetMeasurmentCameraPostureState(int value)
    {
        if (value == 0)
        {
            LargeMeasurementCamera.Transition(LargeMeasurementCamera_Topview);
        }

        if (value == 1)
        {
            LargeMeasurementCamera.Transition(LargeMeasurementCamera_Sideview);
        }
    }


    /// <summary>
    /// Every entity created in Awake, in creation order; used only for the debug listing in Update.
    /// </summary>
    private List<IStatefulEntity> parts = new List<IStatefulEntity>();

    /// <summary>
    /// Optional; when null, Update still builds the listing but does not display it.
    /// </summary>
    public TMP_Text debugText;
    public MachineMovement machineMovement;
    public ProgramRuntime programManager;

    private NetworkStatefulEntity LubricantNozzle;
    private State LubricantNozzle_Stopped, LubricantNozzle_Running;

    private NetworkStatefulEntity LargeMeasurementCamera;
    private State LargeMeasurementCamera_Topview, LargeMeasurementCamera_Sideview;


    /// <summary>
    /// Calls ConditionObserverTrigger.UpdateObservers first, so condition-driven changes in this
    /// frame show up in the listing. Then it writes one "name: state" line per entity in parts.
    /// </summary>
    private void Update()
    {
        string str = "";

        ConditionObserverTrigger.UpdateObservers();
        foreach (var statefulEntity in parts)
        {
            str += statefulEntity.GetName() + ": " + statefulEntity.GetCurrentState().name + "\n";
        }

        if (debugText != null)
        {
            debugText.text = str;
        }
    }
}
