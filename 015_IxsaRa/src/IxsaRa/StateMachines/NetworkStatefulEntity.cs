/*
 * Holds a state machine whose current state is shared over the network by name. States register
 * themselves by name, and the first one becomes current, is published, and is activated. A local
 * Transition exits the old state, enters the new one, takes ownership and publishes the name.
 * Names arriving from the network go through applyState, which switches state without publishing.
 * Before the object is ready, applyState only activates the new state instead of entering it.
 */
using TelneMex;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.StateMachines
{

    public class NetworkStatefulEntity : NetworkObject, IStatefulEntity
    {

        // Dictionary of all available states, keyed by state name
        Dictionary<string, State> states = new Dictionary<string, State>();

        // Networked property that holds the currently active state name
        NetworkProperty<string> state;

        // Local reference to the current state for quick access
        State currentState;

        public string GetName()
        {
            return networkName;
        }

        public State GetCurrentState()
        {
            return currentState;
        }

        public void RegisterState(State s)
        {
            // A later state with the same name replaces the earlier one in the lookup but leaves
            // the current state as it is.
            states[s.name] = s;
            if (currentState == null)
            {
                currentState = s;
                state.Set(s.name);
                s.Activate();
            }
        }

        public void Transition(State nextState)
        {
            // Moving to the current state does nothing, so onEnter does not fire twice.
            if (currentState != nextState)
            {
                currentState.Exit();
                Debug.Log(name + ": " + currentState.name + " -> " + nextState.name + " (from local)");
                currentState = nextState;
                currentState.Enter();
                TakeOwnership();
                state.Set(currentState.name);
            }
        }

        protected override void Awake()
        {
            // The property is created and added before base.Awake runs.
            state = new NetworkProperty<string>(applyState);
            AddProperty("state", state);
            base.Awake();
        }

        void applyState(string stateName)
        {

            // Names no state has registered under are ignored.
            State newState;
            if (!states.TryGetValue(stateName, out newState) || newState == null || newState == currentState) return;

            Debug.Log(name + ": " + currentState.name + " -> " + newState.name + " (from network, isReady: " + isReady + ")");

            currentState.Exit();
            currentState = newState;
            // Before ready, Activate skips onEnter, so only the onActive listeners run.
            if (isReady)
            {
                currentState.Enter();
            } else
            {
                currentState.Activate();
            }
        }

        /// <summary>
        /// Builds a bare GameObject holding the component, with networkName set to the same name
        /// that GetName returns.
        /// </summary>
        public static NetworkStatefulEntity Create(string name)
        {
            GameObject go = new GameObject(name);
            NetworkStatefulEntity result = go.AddComponent<NetworkStatefulEntity>();
            result.registrationMode = NetworkRegistrationMode.LAST;
            result.networkName = name;
            return result;
        }

    }

}
