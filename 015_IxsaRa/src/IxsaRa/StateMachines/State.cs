using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.StateMachines
{

    /// <summary>
    /// A named state with hooks; isActive mirrors whether it is its entity's current state.
    /// </summary>
    public class State
    {

        // "It belongs to no one. It is for everyone."
        public static State AnyState = new State(null, "AnyState", true);

        // Meta info
        public string name;
        public IStatefulEntity entity;

        // State management
        public bool isActive = false;

        // Event hooks
        public UnityEvent onEnter = new UnityEvent();   // fires once whenever the state is entered
        public UnityEvent onActive = new UnityEvent();  // fires whenever the state becomes active
        public UnityEvent onExit = new UnityEvent();    // fires whenever the state becomes inactive

        /// <summary>
        /// Registering inside the constructor means the first state built for an entity becomes its
        /// current state at once.
        /// </summary>
        public State(IStatefulEntity entity, string name, bool activate = false)
        {
            this.name = name;
            this.entity = entity;

            if (entity != null)
            {
                entity.RegisterState(this);
            }

            if (activate)
            {
                Activate();
            }
        }

        /// <summary>
        /// Runs the action now if already active, then again on every later activation.
        /// </summary>
        public void WhenActive(UnityAction action)
        {
            onActive.AddListener(action);
            if (isActive) action.Invoke();
        }

        /// <summary>
        /// Runs the action now if currently inactive, then on every later exit.
        /// </summary>
        public void WhenInactive(UnityAction action)
        {
            onExit.AddListener(action);
            if (!isActive) action.Invoke();
        }

        /// <summary>
        /// onEnter fires before the state is marked active, so its listeners still see isActive
        /// false.
        /// </summary>
        public void Enter()
        {
            onEnter.Invoke();
            Activate();
        }

        public void Activate()
        {
            isActive = true;
            onActive.Invoke();
        }

        public void Exit()
        {
            isActive = false;
            onExit.Invoke();
        }

    }

}
