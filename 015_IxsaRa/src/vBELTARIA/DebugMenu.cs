/*
 * Writes engine speed, suction value and arm control mode as plain text into three TMP labels set
 * in the Inspector; each setter returns without effect when its label is not assigned, so the menu
 * can be wired partially.
 */
using UnityEngine;
using TMPro;

namespace vBELTARIA
{
    public class DebugMenu : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text engineText;
        [SerializeField]
        private TMP_Text suctionText;
        [SerializeField]
        private TMP_Text controlModeText;

        void Start()
        {
        }

        public void UpdateEngineText(int rpm)
        {
            if (engineText == null)
            {
                return;
            }

            engineText.text = rpm.ToString();
        }

        public void UpdateSuctionText(int suction)
        {
            if (suctionText == null)
            {
                return;
            }

            suctionText.text = suction.ToString();
        }

        /// <summary>
        /// The mode is shown by its enum member name through ToString, so renaming a member changes
        /// the displayed text.
        /// </summary>
        public void UpdateControlModeText(ArmController.KinematicMode mode)
        {
            if (controlModeText == null)
            {
                return;
            }

            controlModeText.text = mode.ToString();
        }

    }


}
