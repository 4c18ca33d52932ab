/*
 * Tests networked state machines after connecting as a client. Two NetworkStatefulEntity machines,
 * a valve and a lamp, each get two states, and triggers link them. A UnityEvent trigger moves the
 * valve only while a slider-value condition holds, and a state-entered trigger moves the lamp when
 * the valve enters Open, so one invoke can change both machines.
 */
using IxsaRa.StateMachines;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.StandIn;
using UnityEngine.UI;
using IxsaRa.Tests.TelneMex;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class StateMachineTests : NetTest
    {
        [Fact]
        public void TriggersMoveTheNetworkedStateOnlyWhenTheirConditionHolds()
        {
            Connect("Client");
            var valve = NetworkStatefulEntity.Create("Valve");
            var closed = new State(valve, "Closed");
            var open = new State(valve, "Open");
            var lamp = NetworkStatefulEntity.Create("Lamp");
            var off = new State(lamp, "Off");
            var on = new State(lamp, "On");
            Assert.Same(closed, valve.GetCurrentState()); // the first registered state is the start state

            var slider = new GameObject("Pressure").AddComponent<Slider>();
            var press = new UnityEvent();
            // The move to open is guarded by the slider value being greater than 0.5: at the
            // default 0 the press does nothing, and at 0.8 it transitions.
            new UnityEventTrigger(closed, press, new Transition(open, new ValueIsGreaterThanCondition(new SliderValue(slider), 0.5f)));
            // Entering open on the valve moves the lamp from off to on.
            new StateEnteredTrigger(off, open, new Transition(on)); // another machine follows the valve
            int opened = 0;
            open.onEnter.AddListener(() => opened++);

            press.Invoke(); // pressure too low: no transition
            Assert.Same(closed, valve.GetCurrentState());

            slider.value = 0.8f;
            press.Invoke(); // open is entered, which fires the trigger observing it
            Assert.Equal(1, opened);
            Assert.Same(open, valve.GetCurrentState());
            Assert.Same(on, lamp.GetCurrentState());
            Assert.False(closed.isActive);
            Assert.True(open.isActive);
            Assert.False(off.isActive);

            // Transition is called directly, without a trigger, to put the valve back in closed
            // for the last check.
            valve.Transition(closed);
            slider.value = 0.2f;
            press.Invoke(); // back in closed, the condition holds it there
            Assert.Same(closed, valve.GetCurrentState());
        }

        [Fact]
        public void ALocalTransitionFiresTheNewStatesActiveHooksOnce()
        {
            Connect("Client");
            var valve = NetworkStatefulEntity.Create("Valve");
            new State(valve, "Closed");
            var open = new State(valve, "Open");
            int active = 0;
            open.onActive.AddListener(() => active++);

            // A single direct transition from the start state closed must raise open's onActive
            // exactly once.
            valve.Transition(open);
            Assert.Equal(1, active);
        }
    }
}
