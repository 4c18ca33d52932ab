/*
 * Builds the machine's state model in Awake as a singleton, with five networked stateful entities:
 * Motor, Suction, SelectedSuctionStrength, EffectiveSuction and ControlMode. Events from the
 * ArmInputAdapter drive transitions. EffectiveSuction is derived by triggers from Suction and the
 * selected strength, and falls to Off when suction stops, which in turn happens when the motor
 * stops. WhenActive callbacks pass states on to the ArmController and the audio controllers found
 * by fixture name. Update polls condition observers each frame and writes a summary of the states
 * to the debug texts.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.StateMachines;
using TMPro;
using UnityEngine.Events;
using TelneMex;

namespace vBELTARIA
{
    public class MachineStates : MonoBehaviour
    {
        [SerializeField]
        List<TMP_Text> debugText;

        public static MachineStates instance { get; private set; }
        NetworkStatefulEntity Motor;
        public State Motor_On { get; private set; }
        NetworkStatefulEntity Suction;
        NetworkStatefulEntity SelectedSuctionStrength;
        NetworkStatefulEntity EffectiveSuction;
        NetworkStatefulEntity ControlMode;

        void Awake()
        {
            if (instance != null && instance != this)
            {
                // Only this component is destroyed, and returning early keeps a second instance
                // from creating duplicate entities.
                Destroy(this);
                return;
            }
            instance = this;

            Motor = NetworkStatefulEntity.Create("Motor");
            // Entities are added to parts in the order Debug prints them.
            parts.Add(Motor);
            State Motor_Off = new State(Motor, "Off");
            Motor_On = new State(Motor, "On");
            // Used below so suction can start only while the motor runs.
            Condition MotorIsOn = new StateIsActiveCondition(Motor_On);

            Suction = NetworkStatefulEntity.Create("Suction");
            parts.Add(Suction);
            State Suction_Off = new State(Suction, "Off");
            State Suction_On = new State(Suction, "On");
            Condition SuctionIsOn = new StateIsActiveCondition(Suction_On);

            // Entering Motor_Off moves Suction to Off, which in turn moves EffectiveSuction to
            // Off.
            StateEnteredTrigger notMotorStateEnteredTrigger = new StateEnteredTrigger(State.AnyState, Motor_Off, new Transition(Suction_Off));

            SelectedSuctionStrength = NetworkStatefulEntity.Create("SelectedSuctionStrength");
            parts.Add(SelectedSuctionStrength);
            State SelectedSuctionStrength_Low = new State(SelectedSuctionStrength, "Low");
            State SelectedSuctionStrength_Medium = new State(SelectedSuctionStrength, "Medium");
            State SelectedSuctionStrength_High = new State(SelectedSuctionStrength, "High");

            Condition SelectedSuctionStrength_LowCondition = new StateIsActiveCondition(SelectedSuctionStrength_Low);
            Condition SelectedSuctionStrength_MediumCondition = new StateIsActiveCondition(SelectedSuctionStrength_Medium);
            Condition SelectedSuctionStrength_HighCondition = new StateIsActiveCondition(SelectedSuctionStrength_High);

            EffectiveSuction = NetworkStatefulEntity.Create("EffectiveSuction");
            parts.Add(EffectiveSuction);
            State EffectiveSuction_Off = new State(EffectiveSuction, "Off");
            State EffectiveSuction_Low = new State(EffectiveSuction, "Low");
            State EffectiveSuction_Medium = new State(EffectiveSuction, "Medium");
            State EffectiveSuction_High = new State(EffectiveSuction, "High");


            StateEnteredTrigger noSuctionStateEnteredTrigger = new StateEnteredTrigger(State.AnyState, Suction_Off, new Transition(EffectiveSuction_Off));

            // Three triggers fire on entering Suction_On, and only the one whose condition matches
            // the selected strength moves. For example, with Medium selected, starting suction
            // gives EffectiveSuction Medium.
            StateEnteredTrigger lowSuctionStateEnteredTrigger = new StateEnteredTrigger(State.AnyState, Suction_On, new Transition(EffectiveSuction_Low, SelectedSuctionStrength_LowCondition));
            StateEnteredTrigger mediumSuctionStateEnteredTrigger = new StateEnteredTrigger(State.AnyState, Suction_On, new Transition(EffectiveSuction_Medium, SelectedSuctionStrength_MediumCondition));
            StateEnteredTrigger highSuctionStateEnteredTrigger = new StateEnteredTrigger(State.AnyState, Suction_On, new Transition(EffectiveSuction_High, SelectedSuctionStrength_HighCondition));

            // Changing the strength while suction is on updates EffectiveSuction at once; while
            // suction is off the condition fails and EffectiveSuction stays Off.
            StateEnteredTrigger selectedLowSuctionStateEnteredTrigger = new StateEnteredTrigger(State.AnyState, SelectedSuctionStrength_Low, new Transition(EffectiveSuction_Low, SuctionIsOn));
            StateEnteredTrigger selectedMediumSuctionStateEnteredTrigger = new StateEnteredTrigger(State.AnyState, SelectedSuctionStrength_Medium, new Transition(EffectiveSuction_Medium, SuctionIsOn));
            StateEnteredTrigger selectedHighSuctionStateEnteredTrigger = new StateEnteredTrigger(State.AnyState, SelectedSuctionStrength_High, new Transition(EffectiveSuction_High, SuctionIsOn));

            ControlMode = NetworkStatefulEntity.Create("ControlMode");
            parts.Add(ControlMode);
            State ControlMode_Classic = new State(ControlMode, "Classic");
            State ControlMode_Smart = new State(ControlMode, "Smart");

            Fixture.Reference<ArmInputAdapter>("SuctionArmGST", armInput =>
            {
                AddTransitionEvent(Motor_Off, armInput.startMotor, Motor_On);
                AddTransitionEvent(Motor_On, armInput.stopMotor, Motor_Off);

                // startSuction is accepted only while MotorIsOn holds.
                AddTransitionEvent(Suction_Off, armInput.startSuction, Suction_On, MotorIsOn);
                AddTransitionEvent(Suction_On, armInput.stopSuction, Suction_Off);

                // From AnyState, a strength can be selected at any time, even with the motor off;
                // it takes effect once suction is on.
                AddTransitionEvent(State.AnyState, armInput.suctionLow, SelectedSuctionStrength_Low);
                AddTransitionEvent(State.AnyState, armInput.suctionMedium, SelectedSuctionStrength_Medium);
                AddTransitionEvent(State.AnyState, armInput.suctionHigh, SelectedSuctionStrength_High);

                // Smart mode maps to inverse kinematics and Classic to forward kinematics, as set
                // in the next reference block.
                AddTransitionEvent(ControlMode_Classic, armInput.switchToInverse, ControlMode_Smart);
                AddTransitionEvent(ControlMode_Smart, armInput.switchToForward, ControlMode_Classic);
            });

            Fixture.Reference<ArmController>("SuctionArmGST", armController =>
            {
                // The motor is sent 1 or 0; suction strength is sent as 0 to 3, from Off to High.
                Motor_On.WhenActive(() => { armController.SetMotorRPM(1); });
                Motor_Off.WhenActive(() => { armController.SetMotorRPM(0); });

                ControlMode_Classic.WhenActive(() => { armController.SetControlMode(ArmController.KinematicMode.Forward); });
                ControlMode_Smart.WhenActive(() => { armController.SetControlMode(ArmController.KinematicMode.Inverse); });

                EffectiveSuction_Off.WhenActive(() => { armController.SetSuctionStrength(0); });
                EffectiveSuction_Low.WhenActive(() => { armController.SetSuctionStrength(1); });
                EffectiveSuction_Medium.WhenActive(() => { armController.SetSuctionStrength(2); });
                EffectiveSuction_High.WhenActive(() => { armController.SetSuctionStrength(3); });

            });
            Fixture.Reference<TruckAudioController>("TruckSounds", audioController =>
            {
                Motor_On.WhenActive(() => { audioController.UpdateMotorSound(1); });
                Motor_Off.WhenActive(() => { audioController.UpdateMotorSound(0); });

                EffectiveSuction_Off.WhenActive(() => { audioController.UpdateSuctionSound(0); });
                EffectiveSuction_Low.WhenActive(() => { audioController.UpdateSuctionSound(1); });
                EffectiveSuction_Medium.WhenActive(() => { audioController.UpdateSuctionSound(2); });
                EffectiveSuction_High.WhenActive(() => { audioController.UpdateSuctionSound(3); });
            });
            Fixture.Reference<PitAudioController>("PitSounds", armController =>
            {
                EffectiveSuction_Off.WhenActive(() => { armController.EnablePitSounds(false); });
                // Pit sounds are allowed whenever EffectiveSuction is anything but Off;
                // PitAudioController also needs the tube inside its trigger.
                EffectiveSuction_Off.WhenInactive(() => { armController.EnablePitSounds(true); });
            });
        }

        List<IStatefulEntity> parts = new List<IStatefulEntity>();
        void Update()
        {
            // Condition observers are polled here every frame.
            ConditionObserverTrigger.UpdateObservers();
            Debug();
        }

        /// <summary>
        /// Inside this class the name Debug refers to this method, so the Unity logger must be
        /// written as UnityEngine.Debug. The summary string, with one "Name: State" line per
        /// entity, is rebuilt every frame.
        /// </summary>
        void Debug()
        {
            string text = "";
            foreach (IStatefulEntity stateful in parts)
            {
                text += stateful.GetName() + ": " + stateful.GetCurrentState().name + "\n";
            }

            foreach (TMP_Text tm in debugText)
            {
                tm.text = text;
            }
        }

        /// <summary>
        /// The trigger object is created and not kept here.
        /// </summary>
        void AddTransitionEvent(State fromState, UnityEvent triggerEvent, State toState, Condition condition = null)
        {
            new UnityEventTrigger(fromState, triggerEvent, new Transition(toState, condition));
        }
    }
}
