using UnityEngine;
using IxsaRa.StateMachines;

namespace IxsaRa.Utility
{
    /// <summary>
    /// Provices functions for a statemachine state.
    /// </summary>
    public interface IStateBase
    {

        /// <summary>
        /// Function which gets called when the state gets activated.
        /// </summary>
        void Enter();

        /// <summary>
        /// Function to execute additiona computation like movement per tick
        /// </summary>
        void UpdateLogic();

        /// <summary>
        /// Function whcih gets called when the state exits
        /// </summary>
        void Exit();

    }
}
