using UnityEngine;

namespace IxsaRa.Behavior
{
    /// <summary>
    /// Class to control the flow connection with a lever
    /// </summary>
    [DisallowMultipleComponent()]
    public class FlowConnectionControl : MonoBehaviour
    {
        [SerializeField] private LeverBehavior lever = null;
        [SerializeField] private FlowConnection connection = null;
        [SerializeField] private float threshold = 0.03f;

        void Awake()
        {
            if (connection == null)
            {
                connection = GetComponent<FlowConnection>();
            }
        }

        // Start is called before the first frame update
        void Start()
        {
            if (lever != null)
            {
                // Applies the current lever value immediately so capacity is right before the
                // first change event.
                lever.leverValueChanged.AddListener(UpdateFlowConnection);
                UpdateFlowConnection(lever.GetLeverValue());
            }
        }

        private void UpdateFlowConnection(float leverValue)
        {
            if (connection == null)
            {
                return;
            }

            //take threshold to be able to block the flow at certain values
            float capFactor;
            // Lever values within threshold of either end snap to full or zero capacity, and the
            // middle range is rescaled to 0..1. Example: threshold 0.03 and lever 0.5 gives
            // (0.47)/(0.94) = 0.5.
            if (1 - leverValue < threshold)
            {
                capFactor = 1f;
            }
            else if (leverValue < threshold)
            {
                capFactor = 0f;
            }
            else
            {
                capFactor = (leverValue - threshold) / (1 - 2 * threshold);
            }

            connection.SetRelativeCapacity(capFactor);
        }



    }

}
