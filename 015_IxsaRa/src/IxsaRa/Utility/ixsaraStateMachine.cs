/*
 * State machine over named ApplicationStates. Its allowed moves come from a serialized Transition
 * list, where each entry names a current state and the states reachable from it. OnEnable indexes
 * states by stateName, using the current fields only. SwitchState(string) looks a name up and
 * makes the first switch without any check. After that it switches only when a transition from
 * currentState lists the target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Utility
{
    [System.Serializable]
    public class Transition
    {
        public ApplicationState current;
        public List<ApplicationState> next;
    }

    public class IxsaRaStateMachine : StateMachineBase
    {
        Dictionary<string, ApplicationState> states = new Dictionary<string, ApplicationState>();

        [SerializeField] private List<Transition> transitions = new List<Transition>();
        
        
        public static IxsaRaStateMachine instance { get; private set; }

        void Awake()
        {
            if (instance != null && instance != this)
            {
                // Removes only this duplicate component, not its GameObject.
                Destroy(this);
            }
            else
            {
                instance = this;
            }
        }

        void OnEnable()
        {
            foreach (var transition in transitions)
            {
                var state = transition.current.stateName;
                // Duplicate names keep the first state found. A state that appears only in next
                // lists is never indexed, so it cannot be reached by name.
                if (!states.ContainsKey(state))
                {
                    states.Add(state, transition.current);
                }
            }
        }

        public void SwitchState(string stateName)
        {
            // Unknown names leave newState null and are ignored silently.
            states.TryGetValue(stateName, out var newState);

            if (newState == null)
            {
                return;
            }

            if (currentState == null)
            {
                SwitchState(newState);
                return;
            }

            // Requests that no transition from currentState allows leave the state unchanged.
            foreach (var transition in transitions)
            {
                if (transition.current != currentState)
                    continue;
                
                if (transition.next.Contains(newState))
                {
                    Debug.Log("Switch to state " + newState.stateName + " from state " + transition.current.stateName);
                    SwitchState(newState);
                }
            }
        }
    }
}
