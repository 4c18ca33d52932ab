using UnityEngine;

namespace IxsaRa.StateMachines
{
    /// <summary>
    /// Interface for the floatValue extension
    /// </summary>
    public interface FloatValue
    {

        /// <summary>
        /// Returns value of the Extension
        /// </summary>
        /// <returns></returns>
        float GetValue();

    }

    /// <summary>
    /// Interface for condition extensions
    /// </summary>
    public interface Condition
    {

        /// <summary>
        /// Returns if the condition is met
        /// </summary>
        /// <returns></returns>
        bool IsMet();

    }

    /// <summary>
    /// Interface for a stateful entity.
    /// </summary>
    public interface IStatefulEntity
    {
        /// <summary>
        /// Returns the name of the entity.
        /// </summary>
        /// <returns>Name of the entity.</returns>
        string GetName();

        /// <summary>
        /// Returns the current state of the entity.
        /// </summary>
        /// <returns>Current state of the entity.</returns>
        State GetCurrentState();

        /// <summary>
        /// Registers a state to the entity.
        /// </summary>
        /// <param name="state">State to register.</param>
        void RegisterState(State state);

        /// <summary>
        /// Transitions the entity to a new state.
        /// </summary>
        /// <param name="targetState">State to transition to.</param>
        void Transition(State targetState);
    } 
}
