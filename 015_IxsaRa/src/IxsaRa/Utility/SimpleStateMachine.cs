/*
 * ApplicationState lists GameObjects to switch on when the state is entered. On exit it switches
 * them off, except those the next state also lists. StateMachineBase keeps the current state,
 * calls its UpdateLogic every frame, and in SwitchState always runs Exit on the old state before
 * Enter on the new one. The second namespace holds Condition implementations: AND and OR lists,
 * strict threshold tests on a FloatValue, and a state-active test, plus SliderValue, which reads a
 * UI Slider.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Utility
{
    public class ApplicationState : MonoBehaviour
    {
        public string stateName;
        public List<GameObject> activeGameObjects = new List<GameObject>();
        
        public ApplicationState(string name)
        {
            stateName = name;
        }

        public virtual void Enter()
        {
            foreach (var go in activeGameObjects)
            {
                // Objects that are already active are left untouched, so their scripts get no new
                // OnEnable.
                if (go.activeSelf == false)
                {
                    List<MonoBehaviour> pausedScripts = new List<MonoBehaviour>();
                    foreach (var script in go.GetComponents<MonoBehaviour>())
                    {
                        if (script.enabled == true)
                        {
                            pausedScripts.Add(script);
                            // Scripts are disabled during SetActive(true), so their OnEnable runs
                            // from the re-enable loop below, after the object is active and in
                            // GetComponents order. Scripts that were already disabled stay
                            // disabled.
                            script.enabled = false;
                        }
                    }
                    go.SetActive(true);

                    foreach (var script in pausedScripts)
                    {
                        script.enabled = true;
                    }
                }
            }
        }
        
        public virtual void UpdateLogic()
        {
          
        }
        
        public virtual void Exit(ApplicationState nextState)
        {
            foreach (var go in activeGameObjects)
            {
                // nextState must be non-null. Objects it also lists stay active, so its Enter
                // skips them.
                if (nextState.activeGameObjects.Contains(go) == false)
                {
                    go.SetActive(false);
                }
            }
        }
    }

    public abstract class StateMachineBase : MonoBehaviour
    {
        [SerializeField] protected ApplicationState currentState;

        void Update()
        {
            currentState?.UpdateLogic();
        }

        protected void SwitchState(ApplicationState newState)
        {
            // On the first switch, currentState is null and there is no Exit. newState must be
            // non-null because Enter is called on it.
            currentState?.Exit(newState);

            currentState = newState;
            currentState.Enter();
        }
    }
}

namespace IxsaRa.StateMachines
{
    public class ConditionAndList : Condition
    {
        /// <summary>
        /// Holds the caller's list itself, so later changes to that list change the result.
        /// </summary>
        private List<Condition> conditions;

        public ConditionAndList(List<Condition> conditions)
        {
            this.conditions = conditions;
        }

        public ConditionAndList(Condition one, Condition two = null, Condition three = null, Condition four = null)
        {
            // one is always added; null values for two to four are skipped.
            conditions = new List<Condition>() { one };
            if (two != null) conditions.Add(two);
            if (three != null) conditions.Add(three);
            if (four != null) conditions.Add(four);
        }

        public bool IsMet()
        {
            // Stops at the first unmet condition. An empty list counts as met.
            foreach (var condition in conditions)
            {
                if (condition.IsMet() == false)
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            var str = "";
            foreach (var condition in conditions)
            {
                // Every entry gets a trailing " & ", so conditions A and B give "A & B & ".
                str = $"{str}{condition} & ";
            }
            return str;
        }
    }

    public class ConditionOrList : Condition
    {
        private List<Condition> conditions;

        public ConditionOrList(List<Condition> conditions)
        {
            this.conditions = conditions;
        }

        public ConditionOrList(Condition one, Condition two = null, Condition three = null, Condition four = null)
        {
            conditions = new List<Condition>() { one };
            if (two != null) conditions.Add(two);
            if (three != null) conditions.Add(three);
            if (four != null) conditions.Add(four);
        }

        public bool IsMet()
        {
            // Stops at the first met condition. An empty list is never met.
            foreach (var condition in conditions)
            {
                if (condition.IsMet())
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            var str = "";
            foreach (var condition in conditions)
            {
                // Every entry gets a trailing " | ", as in "A | B | ".
                str = $"{str}{condition} | ";
            }
            return str;
        }
    }

    public class SliderValue : FloatValue
    {
        private UnityEngine.UI.Slider slider;

        public SliderValue(UnityEngine.UI.Slider slider)
        {
            this.slider = slider;
        }

        public float GetValue()
        {
            // Reads the slider on every call, so conditions follow its live position.
            return slider.value;
        }
    }

    public class ValueIsGreaterThanCondition : Condition
    {
        private FloatValue value;
        private float threshold;

        public ValueIsGreaterThanCondition(FloatValue value, float threshold)
        {
            this.value = value;
            this.threshold = threshold;
        }

        public bool IsMet()
        {
            // Strict comparison: a value equal to threshold is not met.
            return value.GetValue() > threshold;
        }

        public override string ToString()
        {
            return $"Value {value} > {threshold}";
        }
    }

    public class ValueIsLessThanCondition : Condition
    {
        private FloatValue value;
        private float threshold;

        public ValueIsLessThanCondition(FloatValue value, float threshold)
        {
            this.value = value;
            this.threshold = threshold;
        }

        public bool IsMet()
        {
            // Strict comparison: with threshold 0.5, a value of 0.5 meets neither this nor the
            // greater-than condition.
            return value.GetValue() < threshold;
        }

        public override string ToString()
        {
            return $"Value {value} < {threshold}";
        }
    }

    public class StateIsActiveCondition : Condition
    {
        public State state;

        public StateIsActiveCondition(State state)
        {
            this.state = state;
        }

        public bool IsMet()
        {
            // Read on every call, so the result follows the state as it changes.
            return state.isActive;
        }

        public override string ToString()
        {
            return $"{state.entity.GetName()} {state.name}";
        }
    }
}
