

/*
 * Each frame compares the flow flags with their values from the previous frame and passes changes
 * to the flow script. A reversal flips the direction once per change; FlowActive sets the flag,
 * applied on the next Update.
 */
namespace IxsaRa.Behavior {

    public class WaterLabFlowControl : FlowControl {

        void Update() {

            if (this.flowActivated != this.flowActivatedLF) {
                this.flowScript.SetActivated(this.flowActivated);
                this.flowActivatedLF = this.flowActivated;
            }


            if (this.reverseFlow != this.reverseFlowLF) {
                this.flowScript.SwitchFlowDirection();
                this.reverseFlowLF = this.reverseFlow;
            }

            if (this.useUniform != this.useUniformLF) {
                this.flowScript.ToogleUniformVelocity(this.useUniform);
                this.useUniformLF = this.useUniform;
            }

        } // Update


        public void FlowActive(bool newFlow)
        {
            this.flowActivated = newFlow;
        }

    }

}
