using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.StateMachines
{

    /// <summary>
    /// Ties an event source to a transition: listening is turned on while the owner state is active
    /// and off when it exits.
    /// </summary>
    public abstract class Trigger
    {

        private Transition transition;
        private State state;

        /// <summary>
        /// This method gets called whenever the trigger's owner state becomes active.
        /// Build any connection needed to react to the event that you wish to trigger the state-machine.
        /// </summary>
        public abstract void Enable();

        /// <summary>
        /// This method gets called whenever the trigger's owner state becomes inactive.
        /// Potential connection build between <c>Enable()</c> and <c>Disable()</c> should be disconnected to not react to the event anymore.
        /// </summary>
        public abstract void Disable();

        /// <summary>
        /// Subclasses that need their own fields before Enable pass false here and enable
        /// themselves after assigning them.
        /// </summary>
        public Trigger(State state, Transition transition, bool enableImmediately = true)
        {
            this.transition = transition;
            this.state = state;

            state.onActive.AddListener(Enable);
            state.onExit.AddListener(Disable);

            // Without this, a trigger built for an already active state would not listen until the
            // state was re-activated.
            if (enableImmediately && state.isActive) Enable();
        }

        /// <summary>
        /// This method can be used to trigger a transition with all the set conditions.
        /// It gets called by overriding implementations of the trigger.
        /// </summary>
        public void Fire()
        {
            // The transition goes to the target state's own entity, which may be a different
            // machine from the owner state's.
            if (transition.CanTransition())
            {
                transition.targetState.entity.Transition(transition.targetState);
            }
        }

    }

    public class UnityEventTrigger : Trigger
    {

        UnityEvent ev;

        /// <summary>
        /// Enabling is deferred until ev is set, since Enable would otherwise add a listener to a
        /// null event.
        /// </summary>
        public UnityEventTrigger(State state, UnityEvent ev, Transition transition) : base(state, transition, false)
        {
            this.ev = ev;
            if (state.isActive) Enable();
        }

        public override void Enable()
        {
            ev.AddListener(Fire);
        }

        public override void Disable()
        {
            ev.RemoveListener(Fire);
        }
    }

    /// <summary>
    /// Fires when the observed state is entered, including entries driven from the network once the
    /// entity is ready, but not plain activations.
    /// </summary>
    public class StateEnteredTrigger : Trigger
    {

        State stateToObserve;

        public StateEnteredTrigger(State state, State stateToObserve, Transition transition) : base(state, transition, false)
        {
            this.stateToObserve = stateToObserve;
            if (state.isActive) Enable();
        }

        public override void Enable()
        {
            stateToObserve.onEnter.AddListener(Fire);
        }

        public override void Disable()
        {
            stateToObserve.onEnter.RemoveListener(Fire);
        }
    }
    
    /// <summary>
    /// Polls its condition each time UpdateObservers is called while the owner state is active.
    /// </summary>
    public class ConditionObserverTrigger : Trigger
    {

        private Condition condition;
        /// <summary>
        /// Shared by every instance; entries stay only while their owner state is active.
        /// </summary>
        static List<ConditionObserverTrigger> observers = new List<ConditionObserverTrigger>();

        private static void AddObserver(ConditionObserverTrigger observer)
        {
            observers.Add(observer);
        }

        private static void RemoveObserver(ConditionObserverTrigger observer)
        {
            observers.Remove(observer);
        }

        public static void UpdateObservers()
        {
            // Iterates a copy because firing can exit states and remove observers from the list
            // mid-loop.
            foreach (var observer in observers.ToArray())
                observer.Update();
        }

        /// <summary>
        /// Enables immediately through the base constructor, which calls Enable before condition is
        /// assigned; Update only reads it later.
        /// </summary>
        public ConditionObserverTrigger(State state, Condition condition, Transition transition) : base(state, transition)
        {
            this.condition = condition;
        }

        void Update()
        {
            if (condition.IsMet())
            {
                Fire();
            }
        }

        /// <summary>
        /// Puts the instance into the <c>ConditionObserverTrigger.observers</c> list which gets updated regularly by calling the <c>UpdateObservers()</c> method. 
        /// </summary>
        public override void Enable()
        {
            AddObserver(this);
        }

        /// <summary>
        /// Removes the instance from the <c>ConditionObserverTrigger.observers</c> list, making the <c>UpdateObservers()</c> no longer call this observers <c>Update()</c> method.  
        /// </summary>
        public override void Disable()
        {
            RemoveObserver(this);
        }
    }
   
    /// <summary>
    /// A custom trigger.
    /// Not connected to a specific State become it checks if a given list of States are all active.
    /// </summary>
    public class AllStatesActive
    {
        private List<State> baseStates;
        private State activeState, inactiveState;

        /// <summary>
        /// Transitions activeState's entity when every base state is active, and inactiveState's
        /// entity as soon as any one exits.
        /// </summary>
        public AllStatesActive(List<State> baseStates, State activeState, State inactiveState)
        {
            this.baseStates = baseStates;
            this.activeState = activeState;
            this.inactiveState = inactiveState;

            foreach (var baseState in baseStates)
            {
                baseState.onActive.AddListener(MaybeEnter);
                baseState.onExit.AddListener(MaybeExit);
            }
        }

        private void MaybeEnter()
        {
            if (baseStates.TrueForAll(baseState => baseState.isActive))
            {
                activeState.entity.Transition(activeState);
            }
        }

        private void MaybeExit()
        {
            // Exit listeners run after isActive is cleared, so an exiting base state already
            // counts as inactive here.
            if (!baseStates.TrueForAll(baseState => baseState.isActive))
            {
                inactiveState.entity.Transition(inactiveState);
            }
        }
    }

}
