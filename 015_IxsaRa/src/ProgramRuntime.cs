/*
 * Runs selectable, step-by-step machine programs built from actions: moves, turns, continuous
 * rotation, nozzle switching and visualizer clearing. The selected program index and the current
 * step index live in network properties, and applying them activates a program or moves its step.
 * StartProgram runs the current action. Motion actions finish when the animator raises a
 * target-reached or rotation-reached event, which flows through PropagateOnActionFinishedEvent to
 * the action and then to Program.ActionFinishedEvent, which advances. Instant actions call their
 * finish handler from inside Run. Every action reaches the animator and active program through the
 * static instance, so Awake must have run and a program must be selected first.
 */
using System;
using System.Collections.Generic;
using TelneMex;
using UnityEngine;
using UnityEngine.Events;

public class ProgramRuntime : NetworkObject
{
    // -===== Actions =====-
    public class ProgramAction
    {
        /// <summary>
        /// Shared by every action subclass; each constructor call increments it once and it is
        /// never reset.
        /// </summary>
        public static int idx = 0;

        public ProgramAction()
        {
            idx++;
        }
        /// <summary>
        /// Subclasses either hand a target to the animator and wait for a reached event, or finish
        /// at once by calling OnActionFinishedEvent themselves.
        /// </summary>
        public virtual void Run()
        {
        }

        /// <summary>
        /// Program.Stop calls this only on the action at activeActionIdx; the base version does
        /// nothing.
        /// </summary>
        public virtual void Stop()
        {
        }

        /// <summary>
        /// Reached from OnTargetReachedEvent/OnRotationReachedEvent via
        /// PropagateOnActionFinishedEvent, or directly from Run; overrides forward to
        /// activeProg.ActionFinishedEvent so the program can advance.
        /// </summary>
        public virtual void OnActionFinishedEvent()
        {
        }
    }
    public class TranslateTowardsAction : ProgramAction
    {
        public Vector3 pos;
        public float velocity;

        public TranslateTowardsAction(Vector3 pos, float velocity = 0.05f) : base()
        {
            this.pos = pos;
            this.velocity = velocity;
        }

        public override void Run()
        {
            Debug.Log("Run Translate-Towards Action: " + pos.ToString() + " | " + velocity.ToString() + "m/sec");

            // Velocity is set before the target is handed over; nothing here signals completion,
            // the program waits for the animator's reached event.
            ProgramRuntime.instance.animator.SetTranslationVelocity(velocity);
            ProgramRuntime.instance.animator.SetTargetPosition(pos);
        }

        /// <summary>
        /// Either animator event, target or rotation reached, lands here while this is the current
        /// action.
        /// </summary>
        public override void OnActionFinishedEvent()
        {
            Debug.Log("Finished Translate-Towards Action");
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

        public override void Stop()
        {
            ProgramRuntime.instance.animator.StopAnimationAxis();
        }
    }
    public class RotateTowardsAction : ProgramAction
    {
        public float angle;
        public float velocity;

        /// <summary>
        /// Velocity defaults to 45 and is logged as °/sec.
        /// </summary>
        public RotateTowardsAction(float angle, float velocity = 45.0f) : base()
        {
            this.angle = angle;
            this.velocity = velocity;
        }

        public override void Run()
        {
            Debug.Log("Run Rotate-Towards Action: " + angle.ToString() + " | " + velocity.ToString() + "°/sec");

            ProgramRuntime.instance.animator.SetRotateTowardsVelocity(velocity);
            ProgramRuntime.instance.animator.SetTargetRotation(angle);
        }

        public override void OnActionFinishedEvent()
        {
            Debug.Log("Finished Rotate-Towards Action");

            // Exact float comparison: a target of 0 sets posture state 0, -90 sets 1, any other
            // angle leaves it unchanged; CameraTurnProgram uses exactly these two values.
            if (angle == 0) {
                MachineStates.instance.SetMeasurmentCameraPostureState(0);
            }
            else if (angle == -90)
            {
                MachineStates.instance.SetMeasurmentCameraPostureState(1);
            }


            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

        public override void Stop()
        {
            ProgramRuntime.instance.animator.StopAnimationRotation();
        }
    }
    public class StartContinuousRotationAction : ProgramAction
    {
        public float velocity;

        public StartContinuousRotationAction(float velocity) :base()
        {
            this.velocity = velocity;
        }

        public override void Run()
        {
            Debug.Log("Run Rotate-Continuous-Start Action");

            ProgramRuntime.instance.animator.SetContinuousRotationVelocity(velocity);
            ProgramRuntime.instance.animator.SetContinuousRotation(true);

            // Finishing inside Run means Program.RunAction for the next step is entered before
            // this Run returns, so a chain of instant actions nests on the call stack until a
            // motion action or the end is reached.
            OnActionFinishedEvent();
        }

        public override void OnActionFinishedEvent()
        {
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

        /// <summary>
        /// Because Run finishes at once, activeActionIdx has usually moved past this action by the
        /// time Stop could be called; continuous rotation is turned off by
        /// StopContinuousRotationAction in the action and reset lists.
        /// </summary>
        public override void Stop()
        {
            
        }
    }
    public class StopContinuousRotationAction : ProgramAction
    {
        public StopContinuousRotationAction() : base()
        {
        }

        public override void Run()
        {
            Debug.Log("Run Rotate-Continuous-Stop Action");

            ProgramRuntime.instance.animator.SetContinuousRotation(false);

            // During Program.Reset autoContinueFlag is false, so this callback returns early and
            // running it as a reset action does not advance the program.
            OnActionFinishedEvent();
        }

        public override void OnActionFinishedEvent()
        {
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

        public override void Stop()
        {

        }
    }
    public class StartLubricantNoozleAction : ProgramAction
    {
        private UnityEvent runEvent = new UnityEvent();
        public StartLubricantNoozleAction() : base()
        {
        }

        public override void Run()
        {
            Debug.Log("Run StartLubricantNoozleAction");

            // The nozzle state is switched before the event and the finish callback, so both see
            // the new state.
            MachineStates.instance.EnableLubricantNozzle(true);
            runEvent.Invoke();
            OnActionFinishedEvent();
        }

        public override void OnActionFinishedEvent()
        {
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

        public override void Stop()
        {

        }
    }
    public class StopLubricantNoozleAction : ProgramAction
    {
        private UnityEvent runEvent = new UnityEvent();
        public StopLubricantNoozleAction() : base()
        {
        }

        public override void Run()
        {
            Debug.Log("Run StopLubricantNoozleAction");

            MachineStates.instance.EnableLubricantNozzle(false);
            runEvent.Invoke();
            OnActionFinishedEvent();
        }

        public override void OnActionFinishedEvent()
        {
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

        public override void Stop()
        {

        }
    }
    public class MillingVisualizerClearScratchAction : ProgramAction
    {
        public MillingVisualizerClearScratchAction() : base()
        {
        }

        public override void Run()
        {
            Debug.Log("Run MillingVisualizerClearScratchAction");

            // MillingVisualizer is looked up on the runtime's own GameObject each time, so it must
            // sit on the same object as ProgramRuntime.
            ProgramRuntime.instance.gameObject.GetComponent<MillingVisualizer>().ClearMilling();
            OnActionFinishedEvent();
        }

        public override void OnActionFinishedEvent()
        {
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

    }
    public class MillingVisualizerClearMarkingAction : ProgramAction
    {
        public MillingVisualizerClearMarkingAction() : base()
        {
        }

        public override void Run()
        {
            Debug.Log("Run MillingVisualizerClearMarkingAction");

            // Same lookup as the scratch action; only the marking is cleared here.
            ProgramRuntime.instance.gameObject.GetComponent<MillingVisualizer>().ApplyMarked(false);
            OnActionFinishedEvent();
        }

        public override void OnActionFinishedEvent()
        {
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

    }
    /// <summary>
    /// The pause is not done here: Run finishes at once and Program.ActionFinishedEvent recognises
    /// this type and stops advancing.
    /// </summary>
    public class BreakAction : ProgramAction
    {
        public BreakAction() : base()
        {
        }

        public override void Run()
        {
            Debug.Log("Run BreakAction");

            OnActionFinishedEvent();
        }

        public override void OnActionFinishedEvent()
        {
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }

    }
    /// <summary>
    /// Like BreakAction, it finishes immediately; Program.ActionFinishedEvent sees the type and
    /// calls Reset.
    /// </summary>
    public class ResetAction : ProgramAction
    {
        public ResetAction() : base()
        {
        }

        public override void Run()
        {
            Debug.Log("Run ResetAction");

            OnActionFinishedEvent();
        }

        public override void OnActionFinishedEvent()
        {
            ProgramRuntime.instance.activeProg.ActionFinishedEvent();
        }
    }



    // -===== Program =====-

    public class Program
    {
        /// <summary>
        /// DISABLED until Activate(true); WAITING after selection, Stop, a break or Reset; RUNNING
        /// from Run; FINISHED once the index passes the last action.
        /// </summary>
        public enum State { DISABLED, WAITING, RUNNING, FINISHED }

        public string name;
        /// <summary>
        /// Written locally by SetActiveActionIdx and remotely by ApplyActiveActionIdx, so a peer's
        /// program follows the owner's step.
        /// </summary>
        public int activeActionIdx = 0;
        List<ProgramAction> actions = new List<ProgramAction>();
        /// <summary>
        /// Run only by Reset, never as part of the step sequence.
        /// </summary>
        List<ProgramAction> resetActions = new List<ProgramAction>();

        State state = State.DISABLED;

        /// <summary>
        /// Cleared only for the duration of Reset so that reset actions finishing synchronously do
        /// not advance the step sequence.
        /// </summary>
        bool autoContinueFlag = true;

        public void AddAction(ProgramAction action)
        {
            actions.Add(action);
        }

        public void AddResetAction(ProgramAction action)
        {
            resetActions.Add(action);
        }

        /// <summary>
        /// Activate(true) rewinds to step 0 and waits without running. Activate(false) on a program
        /// that is not DISABLED stops the current action, runs the reset list and disables it,
        /// passing through WAITING twice along the way.
        /// </summary>
        public void Activate(bool flag)
        {
            if (flag)
            {
                activeActionIdx = 0;
                SetState(State.WAITING);
            }
            else
            {
                if (state != State.DISABLED)
                {
                    Stop();
                    Reset();
                    SetState(State.DISABLED);
                }
            }
        }

        void SetState(State state)
        {
            this.state = state;
            // Every transition is forwarded to the runtime's UnityEvent, including repeats of the
            // same state.
            ProgramRuntime.instance.ProgramStateChangedEvent(state);
        }


        public void Run()
        {
            Debug.Log("Run Program: " + name);
            SetState(State.RUNNING);
            // Resumes at the stored index, not 0: after a break the index already points past it.
            // If the index equals the action count, RunAction goes straight to FINISHED.
            RunAction(activeActionIdx);
        }

        void RunAction(int idx)
        {
            // The index is published before the action runs, but the runtime writes the network
            // property only while it owns the object.
            SetActiveActionIdx(idx);

            // E.g. CameraTurnProgram has 6 actions, so index 6 ends it as FINISHED.
            if (activeActionIdx < actions.Count)
            {
                Debug.Log("Run Action: " + activeActionIdx.ToString());
                actions[activeActionIdx].Run();
            }
            else {
                Debug.Log("Program finished");
                SetState(State.FINISHED);
            }
        }

        public void PropagateOnActionFinishedEvent()
        {
            // Indexes actions directly, so activeActionIdx must be within range whenever an
            // animator reached event arrives.
            actions[activeActionIdx].OnActionFinishedEvent();
        }

        /// <summary>
        /// Trace for CameraTurnProgram: the rotation at 0 finishes, RunAction(1) runs the
        /// BreakAction, whose Run calls back here; the type check then sets WAITING and index 2, so
        /// the next StartProgram begins with the -90 turn.
        /// </summary>
        public void ActionFinishedEvent()
        {
            if (!autoContinueFlag)
            {
                return;
            }
            // Ignores a finish that arrives after the sequence has already ended.
            if (activeActionIdx >= actions.Count) {
                return;
            }

            // Exact type match, so a subclass of BreakAction or ResetAction would be treated as an
            // ordinary step.
            if (actions[activeActionIdx].GetType() == typeof(BreakAction))
            {
                SetState(State.WAITING);
                SetActiveActionIdx(activeActionIdx + 1);
            }
            else if (actions[activeActionIdx].GetType() == typeof(ResetAction))
            {
                // A ResetAction as the last step leaves the program WAITING at index 0 instead of
                // FINISHED, ready to loop.
                Reset();
            }
            else {
                RunAction(activeActionIdx+1);
            }
        }

        /// <summary>
        /// The index is left unchanged, so a later Run repeats the interrupted action from its Run
        /// call.
        /// </summary>
        public void Stop()
        {
            if (activeActionIdx < actions.Count)
            {
                actions[activeActionIdx].Stop();
            }
            SetState(State.WAITING);
        }


        /// <summary>
        /// Both animator axis and rotation are halted whatever the current action is.
        /// </summary>
        public void Reset()
        {            
            ProgramRuntime.instance.animator.StopAnimationAxis();
            ProgramRuntime.instance.animator.StopAnimationRotation();

            // Suppresses advancement while reset actions call OnActionFinishedEvent synchronously;
            // restored before the state change.
            autoContinueFlag = false;
            foreach (var action in resetActions) {
                action.Run();
            }
            autoContinueFlag = true;

            SetState(State.WAITING);
            SetActiveActionIdx(0);
        }


        /// <summary>
        /// Keeps the program's field and the networked index in step; the networked write is
        /// dropped when this runtime is not the owner.
        /// </summary>
        void SetActiveActionIdx(int idx)
        {
            activeActionIdx = idx;
            ProgramRuntime.instance.SetActiveActionIdx(activeActionIdx);
        }
    }

    /// <summary>
    /// Drives to the origin at 0.05, then turns to 0 at 180.
    /// </summary>
    public class HomeProgram : Program {
        public HomeProgram() : base() {
            name = "Home";

            AddAction(new TranslateTowardsAction(Vector3.zero, 0.05f));
            AddAction(new RotateTowardsAction(0.0f, 180.0f));
        }
    }

    public class RandomMovementProgram : Program
    {
        public RandomMovementProgram() : base()
        {
            name = "Random Movement";

            // Targets are drawn once at construction, each axis in [-0.1, 0.1].
            for (int i = 0; i < 2; i++)
            {
                var randVec = new Vector3();
                randVec.x = UnityEngine.Random.Range(-0.1f, 0.1f);
                randVec.y = UnityEngine.Random.Range(-0.1f, 0.1f);
                randVec.z = UnityEngine.Random.Range(-0.1f, 0.1f);

                AddAction(new TranslateTowardsAction(randVec, 0.05f));
            }
        }
    }

    public class RandomMovementWithBreakProgram : Program
    {
        public RandomMovementWithBreakProgram() : base()
        {
            name = "Random Movement with Break";

            // Vector3 is a struct, so each TranslateTowardsAction keeps its own copy; reassigning
            // randVec afterwards does not change earlier targets.
            var randVec = new Vector3();
            randVec.x = UnityEngine.Random.Range(-0.1f, 0.1f);
            randVec.y = UnityEngine.Random.Range(-0.1f, 0.1f);
            randVec.z = UnityEngine.Random.Range(-0.1f, 0.1f);
            AddAction(new TranslateTowardsAction(randVec, 0.05f));

            AddAction(new BreakAction());

            randVec.x = UnityEngine.Random.Range(-0.1f, 0.1f);
            randVec.y = UnityEngine.Random.Range(-0.1f, 0.1f);
            randVec.z = UnityEngine.Random.Range(-0.1f, 0.1f);
            AddAction(new TranslateTowardsAction(randVec, 0.05f));

            randVec.x = UnityEngine.Random.Range(-0.1f, 0.1f);
            randVec.y = UnityEngine.Random.Range(-0.1f, 0.1f);
            randVec.z = UnityEngine.Random.Range(-0.1f, 0.1f);
            AddAction(new TranslateTowardsAction(randVec, 0.05f));

            AddAction(new BreakAction());

            randVec.x = UnityEngine.Random.Range(-0.1f, 0.1f);
            randVec.y = UnityEngine.Random.Range(-0.1f, 0.1f);
            randVec.z = UnityEngine.Random.Range(-0.1f, 0.1f);
            AddAction(new TranslateTowardsAction(randVec, 0.05f));
        }
    }

    /// <summary>
    /// Turns to 0, pauses, turns to -90, pauses, turns back to 0, then the ResetAction returns to
    /// step 0.
    /// </summary>
    public class CameraTurnProgram : Program
    {
        public CameraTurnProgram() : base()
        {
            name = "Camera Turn";
            float turnSpeed = 45.0f;
            AddAction(new RotateTowardsAction(0.0f, turnSpeed));
            AddAction(new BreakAction());
            AddAction(new RotateTowardsAction(-90.0f, turnSpeed));
            AddAction(new BreakAction());
            AddAction(new RotateTowardsAction(0.0f, turnSpeed));
            AddAction(new ResetAction());
        }
    }

    public class EinrichtteilProgram : Program
    {
        public EinrichtteilProgram() : base()
        {
            // Four setup steps, then a break before the work starts. The approach runs at 0.05;
            // then x moves +0.005 (0.0747405 to 0.0797405) and z +0.005 at 0.002; finally z
            // travels 0.095 to -0.0066019 at 0.05.
            name = "Einrichtteil";

            AddAction(new StopLubricantNoozleAction());
            AddAction(new MillingVisualizerClearScratchAction());
            AddAction(new TranslateTowardsAction(Vector3.zero, 0.05f));
            AddAction(new RotateTowardsAction(0.0f, 180.0f));

            AddAction(new BreakAction());
            AddAction(new StartContinuousRotationAction(360.0f));
            //Start
            AddAction(new TranslateTowardsAction(new Vector3(0.0747405f, -0.090863f, -0.1066019f), 0.05f));
            AddAction(new StartLubricantNoozleAction());
            AddAction(new TranslateTowardsAction(new Vector3(0.0797405f, -0.090863f, -0.1066019f), 0.002f));
            AddAction(new MillingVisualizerClearMarkingAction());
            AddAction(new TranslateTowardsAction(new Vector3(0.0797405f, -0.090863f, -0.1016019f), 0.002f));
            AddAction(new TranslateTowardsAction(new Vector3(0.0797405f, -0.090863f, -0.0066019f), 0.05f));
            

            AddAction(new StopContinuousRotationAction());
            AddAction(new StopLubricantNoozleAction());

            // If Reset or deselection interrupts the sequence midway, these turn rotation and
            // nozzle off.
            AddResetAction(new StopContinuousRotationAction());
            AddResetAction(new StopLubricantNoozleAction());
        }
    }

    public class EinrichtteilWithOffsetProgram : Program
    {
        public EinrichtteilWithOffsetProgram() : base()
        {
            name = "EinrichtteilMitOffset";

            // Added to every z target, e.g. -0.1066019 + 0.002 = -0.1046019. Unlike the plain
            // variant, this program has an extra break after the nozzle starts and no
            // marking-clear step.
            float extraOffset = 0.002f;

            AddAction(new StopLubricantNoozleAction());
            AddAction(new MillingVisualizerClearScratchAction());
            AddAction(new TranslateTowardsAction(Vector3.zero, 0.05f));
            AddAction(new RotateTowardsAction(0.0f, 180.0f));

            AddAction(new BreakAction());
            AddAction(new StartContinuousRotationAction(360.0f));
            AddAction(new TranslateTowardsAction(new Vector3(0.0747405f, -0.090863f, -0.1066019f + extraOffset), 0.05f));
            AddAction(new StartLubricantNoozleAction());

            AddAction(new BreakAction());

            AddAction(new TranslateTowardsAction(new Vector3(0.0797405f, -0.090863f, -0.1066019f + extraOffset), 0.002f));
            AddAction(new TranslateTowardsAction(new Vector3(0.0797405f, -0.090863f, -0.1016019f + extraOffset), 0.002f));
            AddAction(new TranslateTowardsAction(new Vector3(0.0797405f, -0.090863f, -0.0066019f + extraOffset), 0.05f));



            AddAction(new StopContinuousRotationAction());
            AddAction(new StopLubricantNoozleAction());


            AddResetAction(new StopContinuousRotationAction());
            AddResetAction(new StopLubricantNoozleAction());
        }
    }

    /// <summary>
    /// Taken from the same GameObject in Awake when not already assigned.
    /// </summary>
    private MachineAnimator animator;
    /// <summary>
    /// Set only by SelectProgram; null until a program index is applied.
    /// </summary>
    Program activeProg = null;
    List<Program> programs = new List<Program>();

    Program program_Home = null;
    Program program_TurnCamera = null;
    Program program_Einrichtteil = null;
    Program program_EinrichtteilWithOffset = null;

    public static ProgramRuntime instance { get; private set; }

    /// <summary>
    /// Both properties call their Apply method when a value arrives, locally or from the network.
    /// </summary>
    NetworkProperty<int> activeActionIdx;
    NetworkProperty<int> selectedProgramIdx;

    public UnityEvent<int> selectedProgramChangedEvent = new UnityEvent<int>();
    public UnityEvent<Program.State> programStateChangedEvent = new UnityEvent<Program.State>();

    /// <summary>
    /// A second runtime removes only its own component and returns before subscribing to events or
    /// registering properties, leaving the first as instance.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        else
        {
            instance = this;
        }

        if (animator == null)
        {
            animator = transform.GetComponent<MachineAnimator>();
        }
        // Both events route to the same propagation, so whichever finishes first advances the
        // current action.
        animator.targetReachedEvent.AddListener(OnTargetReachedEvent);
        animator.rotationReachedEvent.AddListener(OnRotationReachedEvent);

        registrationMode = NetworkRegistrationMode.AUTOMATIC;
        persistenceLevel = PersistenceLevel.INT_PERSISTENT;
        deletionStrategy = NetworkDeletionStrategy.OWNER;

        AddProperty("activeActionIdx", activeActionIdx = new NetworkProperty<int>(ApplyActiveActionIdx));
        // Default -1 means no program is selected.
        AddProperty("selectedProgramIdx", selectedProgramIdx = new NetworkProperty<int>(ApplySelectedProgramIdx, -1));

    }

    /// <summary>
    /// Programs are created here, after Awake registered the properties; indices map to programs
    /// through the explicit chain in ApplySelectedProgramIdx, not through list position.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        program_Home = new HomeProgram();
        AddProgram(program_Home);

        program_TurnCamera = new CameraTurnProgram();
        AddProgram(program_TurnCamera);

        program_Einrichtteil = new EinrichtteilProgram();
        AddProgram(program_Einrichtteil);

        program_EinrichtteilWithOffset = new EinrichtteilWithOffsetProgram();
        AddProgram(program_EinrichtteilWithOffset);

        Fixture.Reference<UIToggleGroupEntrySelector>("ProgramSelectionToggleGroup", selector =>
        {
            // The toggle entry index is passed straight through, so entry order must match indices
            // 0 to 3 in ApplySelectedProgramIdx.
            selector.toggleGroupSelectedEntryChangedEvent.AddListener(idx => SetSelectedProgramIdx(idx));
        });
    }

    void AddProgram(Program program) {
        programs.Add(program);
    }

    /// <summary>
    /// Reselecting the same program deactivates and reactivates it, rewinding it to step 0. With
    /// null or a program not in the list, the old program is deactivated but activeProg still
    /// refers to it, now DISABLED.
    /// </summary>
    void SelectProgram(Program program) {
        if (activeProg != null)
        {
            activeProg.Activate(false);
        }
        if (programs.Contains(program))
        {
            activeProg = program;
            activeProg.Activate(true);
        }
    }

    public void ProgramStateChangedEvent(Program.State state)
    {            
        programStateChangedEvent.Invoke(state);
    }

    /// <summary>
    /// Ownership of this object is taken before SetActiveActionIdx, so the current step is
    /// published to the network before the program runs.
    /// </summary>
    public void StartProgram()
    {
        Debug.Log("StartProgram: " + activeProg);
        if (activeProg != null)
        {
            animator.RequestOwnership();
            
            if (!IsOwnedByMe())
            {
                TakeOwnership();
            }
            SetActiveActionIdx(activeProg.activeActionIdx);
            activeProg.Run();
        }

    }
    /// <summary>
    /// Requests animator ownership even when no program is selected.
    /// </summary>
    public void StopProgram()
    {
        animator.RequestOwnership();
        if (activeProg != null)
        {
            activeProg.Stop();
        }
    }


    /// <summary>
    /// Reset runs before ownership is taken, so its own index write may be dropped; the
    /// SetActiveActionIdx after TakeOwnership publishes step 0.
    /// </summary>
    public void ResetProgram() {
        if (activeProg != null)
        {
            animator.RequestOwnership();
            activeProg.Reset();
            if (!IsOwnedByMe())
            {
                TakeOwnership();
            }
            SetActiveActionIdx(activeProg.activeActionIdx);
        }
    }


    void OnTargetReachedEvent()
    {
        if (activeProg != null)
        {
            activeProg.PropagateOnActionFinishedEvent();
        }
    }

    void OnRotationReachedEvent()
    {
        if (activeProg != null)
        {
            activeProg.PropagateOnActionFinishedEvent();
        }
    }

    /// <summary>
    /// Non-owners' writes are dropped, and SetIfChanged skips values equal to the current one.
    /// </summary>
    public void SetActiveActionIdx(int idx) {
        if (IsOwnedByMe())
        {
            activeActionIdx.SetIfChanged(idx);
        }
    }

    /// <summary>
    /// Overwrites the active program's step directly, without running anything; a later Run resumes
    /// from this step.
    /// </summary>
    void ApplyActiveActionIdx(int idx)
    {
        if (activeProg != null)
        {
            activeProg.activeActionIdx = idx;
        }
    }

    public int GetActiveActionIdx()
    {   
        return activeActionIdx.Get();
    }

    /// <summary>
    /// Ownership is taken first so the selection write is not dropped.
    /// </summary>
    void SetSelectedProgramIdx(int idx)
    {
        Debug.Log("SetSelectedProgramIdx: " + idx);
        
        if (!IsOwnedByMe())
        {
            TakeOwnership();
        }
        selectedProgramIdx.SetIfChanged(idx);
    }

    /// <summary>
    /// Values other than -1 to 3 select nothing and leave the current program active, yet
    /// selectedProgramChangedEvent still fires with the value.
    /// </summary>
    void ApplySelectedProgramIdx(int idx)
    {
        Debug.Log("ApplySelectedProgramIdx: " + idx);
        if (idx == -1)
        {
            SelectProgram(null);
        }
        else if (idx == 0)
        {
            SelectProgram(program_Home);
        }
        else if (idx == 1)
        {
            SelectProgram(program_TurnCamera);
        }
        else if (idx == 2)
        {
            SelectProgram(program_Einrichtteil);
        }
        else if (idx == 3)
        {
            SelectProgram(program_EinrichtteilWithOffset);
        }

        selectedProgramChangedEvent.Invoke(idx);
    }

    public int GetSelectedProgramIdx()
    {
        return selectedProgramIdx.Get();
    }


}
