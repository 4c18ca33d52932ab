using UnityEngine;

namespace IxsaRa.StateMachines
{
    /// <summary>
    /// A target state guarded by an optional condition.
    /// </summary>
    public class Transition
    {
        // An optional condition required for the transition to make. By default null, i.e. noch condition.
        public Condition condition;

        // The state to transition to.
        public State targetState;

        public Transition(State targetState, Condition condition = null)
        {
            this.condition = condition;
            this.targetState = targetState;
        }

        /// <summary>
        /// A null condition always allows the transition; a failed check is only logged.
        /// </summary>
        public bool CanTransition()
        {
            bool canTransition = condition == null || condition.IsMet();
            if (!canTransition) Debug.Log("Conditions not met: " + condition);
            return canTransition;
        }

    }
}
