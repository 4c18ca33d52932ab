using UnityEngine;
using UnityEngine.InputSystem.XR;

namespace IxsaRa
{
    namespace ViewingSetupModule
    {
        /// <summary>
        /// Placeholder that only logs flystick button changes.
        /// </summary>
        public class FlystickDummy : MonoBehaviour
        {
            // Start is called before the first frame update
            void Start()
            {

            }

            // Update is called once per frame
            void Update()
            {

            }

            /// <summary>
            /// Logs the button id and its new pressed state.
            /// </summary>
            public void OnFlystickButtonChangedEvent(int id, bool flag)
            {
                Debug.Log("OnFlystickButtonChangedEvent: " + id + " | " + flag);
            }
        }
    }
}
