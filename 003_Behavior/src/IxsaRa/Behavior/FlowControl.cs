/*
 * Drives a FlowBehavior from keys and levers. Update flips the activation, reverse and uniform
 * flags on F, G and B. It compares each flag with its last-forwarded copy, the LF field, so
 * FlowBehavior is called only when a flag changes. The speed factor is the minimum of the inlet
 * lever, the outlet lever and an upstream FlowControl's speed. It is recomputed whenever any of
 * them fires, passed to FlowBehavior and rebroadcast through flowSpeedChanged.
 */
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Behavior
{
    public class FlowControl : MonoBehaviour
    {
        [SerializeField] protected FlowBehavior flowScript = null;
        [SerializeField] protected LeverBehavior flowInLever = null;
        [SerializeField] protected LeverBehavior flowOutLever = null;
        [SerializeField] protected FlowControl flowInput = null;
        /// <summary>
        /// The LF fields start false, so a true value set in the inspector is forwarded on the
        /// first Update; reverseFlow true switches the flow once at startup.
        /// </summary>
        [SerializeField] protected bool flowActivated = false;
        protected bool flowActivatedLF = false;
        [SerializeField] protected bool useUniform = false;
        protected bool useUniformLF = false;
        [SerializeField] protected bool reverseFlow = false;
        protected bool reverseFlowLF = false;
        protected float flowSpeed = 1;
        public UnityEvent<float> flowSpeedChanged = new UnityEvent<float>();

        // Start is called before the first frame update
        void Start()
        {
            // Because useUniformLF starts false, a true value here makes the first Update call
            // ToogleUniformVelocity, which resets flow positions.
            useUniform = flowScript.useUniformVelocity;

            if (flowInLever != null)
            {
                flowInLever.leverValueChanged.AddListener(UpdateFlowSpeed);
            }

            if (flowOutLever != null)
            {
                flowOutLever.leverValueChanged.AddListener(UpdateFlowSpeed);
            }

            if(flowInput != null)
            {
                flowInput.flowSpeedChanged.AddListener(UpdateFlowSpeed);
            }

            // If the upstream control's Start runs later, its flowSpeedChanged call recomputes
            // this one.
            UpdateFlowSpeed();
        }

        // Update is called once per frame
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.F))
            {
                flowActivated = !flowActivated;

            }
            if (Input.GetKeyDown(KeyCode.G))
            {
                reverseFlow = !reverseFlow;
                
            }
            if (Input.GetKeyDown(KeyCode.B))
            {
                useUniform = !useUniform;

            }

            if (flowActivated != flowActivatedLF)
            {
                flowScript.SetActivated(flowActivated);
                flowActivatedLF = flowActivated;
            }
            if (reverseFlow != reverseFlowLF)
            {

                flowScript.SwitchFlowDirection();
                reverseFlowLF = reverseFlow;
            }
            if (useUniform != useUniformLF)
            {
                
                flowScript.ToogleUniformVelocity(useUniform);
                useUniformLF = useUniform;
            }
        }

        /// <summary>
        /// The passed value is ignored; all sources are read again.
        /// </summary>
        private void UpdateFlowSpeed(float newFlow)
        {
            UpdateFlowSpeed();
        }

        private void UpdateFlowSpeed()
        {
            float in2Factor = 1;
            float out2Factor = 1;
            if (flowInLever != null)
            {
                in2Factor = flowInLever.GetLeverValue();
            }
            if (flowOutLever != null)
            {
                out2Factor = flowOutLever.GetLeverValue();
            }

            // A missing lever counts as 1; e.g. inlet 0.6, outlet 0.3 and upstream 0.5 give 0.3.
            flowSpeed = Mathf.Min(in2Factor, out2Factor);
            if(flowInput != null)
            {
                flowSpeed = Mathf.Min(flowSpeed, flowInput.GetSpeed());
            }
            flowScript.UpdateFlowSpeedFactor(flowSpeed);
            // Downstream controls that use this one as flowInput listen here, so a change travels
            // along the chain.
            flowSpeedChanged.Invoke(flowSpeed);



        }

        private void InputSpeedChanged(float newInput)
        {
            UpdateFlowSpeed();
        }

        public float GetSpeed()
        {
            return flowSpeed;
        }
    }

}
