/*
 * Assembles the IL600 machine from named fixtures carrying translation and rotation controls, plus
 * MachineStates, MachineMovement, MachineAnimator and ProgramRuntime taken local and offline, and
 * drives it with Player.Step. The tests check jogging within axis limits, the speed knob scaling
 * an animated rotation, the state summary in the debug text, and a program that pauses at a break
 * and resumes. The constructor and Dispose reset Player and the fixture registry, so named
 * fixtures from one test are not seen by the next.
 */
using System;
using System.Collections.Generic;
using IxsaRa.Behavior;
using IxsaRa.Tests.Behavior;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The IL600 machine as its scene holds it: state machines, axes (named fixtures), animator and program runtime.</summary>
    [Collection("Engine")]
    public class MachineTests : IDisposable
    {
        public MachineTests() { Player.Reset(); Fixture.ClearFixtures(); Offline.Connection(); }
        public void Dispose() { Player.Reset(); Fixture.ClearFixtures(); }

        /// <summary>
        /// Each axis is a GameObject named as the scene's fixture, carrying a Fixture and a control
        /// whose travel is limited to min..max through With.
        /// </summary>
        static T Axis<T>(string fixtureName, float min, float max) where T : TransformControl
        {
            var go = new GameObject(fixtureName);
            go.AddComponent<Fixture>();
            T control = go.AddComponent<T>();
            control.With("minLimit", min).With("maxLimit", max);
            return control;
        }

        /// <summary>
        /// Only the rotation axis is created. The root stays inactive until MachineStates has its
        /// debug text, movement and program runtime, so it wakes with them already set.
        /// </summary>
        static GameObject BuildMachine(out RotationControl rotation, out TMP_Text debug)
        {
            rotation = Axis<RotationControl>("Spannsystem_RotationAxis_Behavior", -180, 180);
            GameObject machine = SceneFields.InactiveRoot("IL600");
            debug = new GameObject("Debug").AddComponent<TextMeshProUGUI>();
            var states = machine.AddComponent<MachineStates>();
            states.debugText = debug;
            states.machineMovement = Offline.Local(machine.AddComponent<MachineMovement>(), "MachineMovement");
            Offline.Local(machine.AddComponent<MachineAnimator>(), "MachineAnimator");
            states.programManager = Offline.Local(machine.AddComponent<ProgramRuntime>(), "ProgramRuntime");
            machine.SetActive(true);
            return machine;
        }

        [Fact]
        public void JoggingStepsTheSelectedAxisWithinItsLimits()
        {
            // The X slide allows 0 to 0.5; the other two allow -0.5 to 0.5.
            TranslationControl x = Axis<TranslationControl>("Restmontage_X_Schlitten_IL600_Behavior", 0, 0.5f);
            TranslationControl z = Axis<TranslationControl>("Montage_Abdeckung_Y-Achse_IL600_Behavior", -0.5f, 0.5f);
            Axis<TranslationControl>("Restmontage_stehend_Y-Schlitten_Behavior", -0.5f, 0.5f);
            GameObject machine = SceneFields.InactiveRoot("IL600");
            MachineMovement movement = Offline.Local(machine.AddComponent<MachineMovement>(), "MachineMovement");
            machine.SetActive(true);
            var axis = IxsaRa.StateMachines.NetworkStatefulEntity.Create("ManualMovementAxis");
            var none = new IxsaRa.StateMachines.State(axis, "None", true);
            var sx = new IxsaRa.StateMachines.State(axis, "X");
            var sy = new IxsaRa.StateMachines.State(axis, "Y");
            var sz = new IxsaRa.StateMachines.State(axis, "Z");
            // The movement takes the jog axis from these states, with None as the initial state;
            // the last argument is null.
            movement.SetManualMovementAxisStates(none, sx, sy, sz, null);
            Player.Step(0.02f);

            movement.StepAxisForward(); // no axis selected: nothing moves
            axis.Transition(sx);
            movement.SetStepIncrement(0.1f);  // speed button "100" / 1000
            // With an increment of 0.1, one forward step gives 0.1 and StepAxis(2f) adds two
            // increments, 0.3 in all.
            movement.StepAxisForward();
            movement.StepAxis(2f);
            Assert.Equal(0.3f, x.GetValue(), 4);
            // Five more steps would reach 0.8, which is beyond the 0.5 maximum.
            for (int i = 0; i < 5; i++) movement.StepAxisForward();
            Assert.Equal(0.5f, x.GetValue(), 4); // clamped at the limit

            // The Z control runs against the jog direction.
            axis.Transition(sz);
            movement.StepAxisForward();
            Assert.Equal(-0.1f, z.GetValue(), 4);
            // X holds its clamped 0.5, Z its -0.1, and Y stays at 0.
            Assert.Equal(new Vector3(0.5f, 0, -0.1f), movement.GetAbsolutePos());
        }

        [Fact]
        public void SpeedKnobScalesTheProgramMovement()
        {
            BuildMachine(out RotationControl rotation, out _);
            GameObject knobGo = SceneFields.InactiveRoot("ProgramMovementVelocityFactorCalculator");
            knobGo.AddComponent<Fixture>();
            knobGo.AddComponent<IxsaRa.Core.RotationKnobHandle>();
            var knob = Offline.Local(knobGo.AddComponent<ProgramMovementVelocityFactorCalculator>(), "SpeedKnob");
            knobGo.SetActive(true);
            Player.Step(0.02f);

            // The knob turned to 90 of 0..180 degrees: half speed.
            knobGo.transform.localRotation = Quaternion.Euler(0, 90, 0);
            knobGo.GetComponent<IxsaRa.Core.RotationKnobHandle>().transformChangedEvent.Invoke();
            Assert.Equal(0.5f, knob.GetVelocityFactor());

            var animator = MachineStates.instance.GetComponent<MachineAnimator>();
            // Ownership is requested before the animator is given a speed and a target.
            animator.RequestOwnership();
            animator.SetRotateTowardsVelocity(10f);
            animator.SetTargetRotation(-90f);
            // Ten 0.1 s steps make 1 s. At 10 degrees a second scaled by the knob's 0.5, the axis
            // turns 5 degrees toward -90 and ends at -5.
            for (int i = 0; i < 10; i++) Player.Step(0.1f);
            Assert.Equal(-5f, rotation.GetValue(), 1);
        }

        [Fact]
        public void MachineStatesListOneLinePerPartAndFollowTheCameraPosture()
        {
            BuildMachine(out _, out TMP_Text debug);
            Player.Step(0.02f);
            Assert.Contains("LargeMeasurementCamera: ", debug.text);
            // Before any state changes, the summary is expected to hold a camera line and more
            // than 15 lines in all.
            Assert.True(debug.text.Split('\n').Length > 15);

            // Each change shows in the debug text only after a step, which the asserts wait for.
            MachineStates.instance.SetMeasurmentCameraPostureState(1);
            Player.Step(0.02f);
            Assert.Contains("LargeMeasurementCamera: Sideview", debug.text);
            MachineStates.instance.EnableLubricantNozzle(true);
            Player.Step(0.02f);
            Assert.Contains("LubricantNozzle: Running", debug.text);
        }

        [Fact]
        public void CameraTurnProgramRunsItsStepsInOrderAndPausesAtBreaks()
        {
            BuildMachine(out RotationControl rotation, out TMP_Text debug);
            var states = new List<ProgramRuntime.Program.State>();
            ProgramRuntime.instance.programStateChangedEvent.AddListener(states.Add);
            Player.Step(0.02f);

            ProgramRuntime.instance.Call("SetSelectedProgramIdx", 1); // Camera Turn
            ProgramRuntime.instance.StartProgram();
            // Step 0: rotate to 0 (already there) -> top view, then the break waits.
            for (int i = 0; i < 5; i++) Player.Step(0.1f);
            // Half a second of steps ends at the break, with state WAITING and action index 2
            // active.
            Assert.Equal(ProgramRuntime.Program.State.WAITING, states[^1]);
            Assert.Equal(2, ProgramRuntime.instance.GetActiveActionIdx());

            // A second StartProgram resumes after the break; stepping goes on while the state is
            // RUNNING, for at most 200 × 0.1 s.
            ProgramRuntime.instance.StartProgram();
            for (int i = 0; i < 200 && states[^1] == ProgramRuntime.Program.State.RUNNING; i++) Player.Step(0.1f);
            // The remaining steps turn the axis to -90 degrees, set the camera to side view and
            // leave action index 4 active.
            Assert.Equal(-90f, rotation.GetValue(), 3);
            Player.Step(0.02f);
            Assert.Contains("LargeMeasurementCamera: Sideview", debug.text);
            Assert.Equal(4, ProgramRuntime.instance.GetActiveActionIdx());

            // Reset rewinds to step 0.
            ProgramRuntime.instance.ResetProgram();
            Assert.Equal(0, ProgramRuntime.instance.GetActiveActionIdx());
        }
    }
}
