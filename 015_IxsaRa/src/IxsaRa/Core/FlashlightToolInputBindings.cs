/*
 * Four per-device MonoBehaviours that turn input into calls on a FlashlightTool assigned by
 * FlashlightToolInitializer. Each Update stops when its references are missing or the tool
 * component is disabled, so the bindings act only while that component is enabled. Desktop toggles
 * the light on a left-mouse action. Flystick and HMD light it only while button 0 is held, and
 * other buttons suppress that. Mobile moves the light to the controller's pose during a
 * single-finger touch unless a UI element is being intersected.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using IxsaRa.InputSystem;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace IxsaRa.Core
{
    public class FlashlightToolInputBindingsDesktop : MonoBehaviour
    {
        [HideInInspector]
        public FlashlightTool tool;

        InputAction enableAction;

        void Awake()
        {
            // The lookup only reads ApplicationManager, so it can run in Awake. AddComponent runs
            // Awake before the initializer assigns tool.
            enableAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
        }

        void Update()
        {
            // tool is set after AddComponent returns, so it can still be null here on the first
            // frames or if it is never assigned.
            if (tool == null)
            {
                return;
            }

            // This is the component's enabled flag, which is separate from the light state changed
            // by ToggleEnable and Enable below.
            if (tool.enabled == false)
            {
                return;
            }

            if (enableAction.WasPerformedThisFrame() == true)
            {
                tool.ToggleEnable();
            }
        }
    }

    public class FlashlightToolInputBindingsFlystick : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterBaseClass inputAdapter;
        [HideInInspector]
        public FlashlightTool tool;

        void Update()
        {
            if (inputAdapter == null || tool == null)
            {
                return;
            }

            if (tool.enabled == false)
            {
                return;
            }

            // While button 2 or 3 is held, button 0 is ignored for the whole frame, including its
            // release. If button 0 is released while button 3 is held, the light keeps its current
            // state.
            if (inputAdapter.GetButtonState(2) || inputAdapter.GetButtonState(3))
            {
                return;
            }

            if (inputAdapter.GetButtonStateDown(0))
            {
                tool.Enable(true);
            }

            if (inputAdapter.GetButtonStateUp(0))
            {
                tool.Enable(false);
            }
        }
    }

    public class FlashlightToolInputBindingsMobiles : MonoBehaviour
    {
        [HideInInspector]
        public FlashlightTool tool;

        bool interactionBlockedByUIElementIntersection = false;

        /// <summary>
        /// Subscriptions are made in Start rather than Awake because tool is only assigned after
        /// AddComponent. If tool is still null here, neither listener is ever added.
        /// </summary>
        void Start()
        {
            if (tool == null)
            {
                return;
            }

            tool.enableEvent.AddListener(OnEnableEvent);

            ApplicationManager.instance.uiElementIntersectedEvent.AddListener(OnUIElementIntersectedEvent);
        }


        void Update()
        {
            if (tool == null)
            {
                return;
            }

            if (tool.enabled == false)
            {
                return;
            }

            if (interactionBlockedByUIElementIntersection == false)
            {
                // Only exactly one active touch moves the light, so two-finger gestures are
                // ignored.
                if (Touch.activeTouches.Count == 1)
                {
                    Touch activeTouch = Touch.activeTouches[0];

                    if (activeTouch.phase == UnityEngine.InputSystem.TouchPhase.Began || activeTouch.phase == UnityEngine.InputSystem.TouchPhase.Moved)
                    {
                        // Passes this controller's world position, rotation and scale to the light
                        // on every frame the finger goes down or moves.
                        tool.SetTransform(transform.position, transform.rotation, transform.lossyScale);
                    }
                }
            }
        }

        void OnEnableEvent(bool flag)
        {
            if (tool == null)
            {
                return;
            }

            if (flag == true)
            {
                tool.Enable(true);
                // When the tool is enabled, the light is reset to the local origin with identity
                // rotation and unit scale in Self space, until the next touch moves it.
                tool.SetTransform(Vector3.zero, Quaternion.identity, Vector3.one, Space.Self);
            }
        }

        void OnUIElementIntersectedEvent(bool flag)
        {
            // Read by Update to suspend pose updates while a UI element is being intersected.
            interactionBlockedByUIElementIntersection = flag;
        }
    }

    public class FlashlightToolInputBindingsHMD : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterBaseClass inputAdapter;
        [HideInInspector]
        public FlashlightTool tool;

        void Update()
        {
            if (inputAdapter == null)
            {
                return;
            }

            if (tool.enabled == false)
            {
                return;
            }

            // Pressing button 2 switches the light off at once. The guard below then ignores
            // button 0 for as long as button 2 stays held.
            if (inputAdapter.GetButtonStateDown(2))
            {
                tool.Enable(false);
            }

            if (inputAdapter.GetButtonState(2))
            {
                return;
            }

            // Hold-to-light: button 0 down switches the light on and button 0 up switches it off.
            // If both happen in one frame, the light ends up off.
            if (inputAdapter.GetButtonStateDown(0))
            {
                tool.Enable(true);
            }

            if (inputAdapter.GetButtonStateUp(0))
            {
                tool.Enable(false);
            }
        }
    }
}
