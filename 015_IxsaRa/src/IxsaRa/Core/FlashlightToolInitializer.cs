/*
 * Adds a flashlight to a controller in a way that fits the current viewing setup's device type.
 * For a matched device type, InitTool adds a FlashlightTool component, copies this initializer's
 * light settings onto it, and adds the input-bindings component for that device, which holds a
 * reference to the tool. On mobile handhelds the tool starts disabled. On HMD setups nothing is
 * added when the controller carries an InputAdapterHMDHand. HMD and Flystick bindings also receive
 * the controller's InputAdapterBaseClass, and any other device type gets no flashlight at all.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using IxsaRa.InputSystem;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class FlashlightToolInitializer : ToolInitializerBaseClass
    {
        /// <summary>
        /// Light settings that InitTool copies onto each FlashlightTool it creates. They are value
        /// types, so changing them after InitTool has run does not reach tools that already exist.
        /// </summary>
        public LightType lightType;
        public Color color = Color.white;
        public float range = 6.0f;
        public float spotAngle = 45f;
        public float intensity = 6f;
        public LightShadows shadowType = LightShadows.Hard;
        /// <summary>
        /// Has no initializer, so the bias handed to the tool is 0 unless it is set in the
        /// inspector.
        /// </summary>
        public float shadowBias;
        public float shadowNearPlane = 0.05f;

        public override void InitTool(GameObject controller, ViewingSetup viewingSetup)
        {
            // Each branch repeats the same eight assignments. Only the bindings component, and
            // whether the tool starts enabled, differ per device.
            if (viewingSetup.deviceType == ViewingSetup.DeviceType.STANDALONE)
            {
                FlashlightTool tool = controller.AddComponent<FlashlightTool>();
                tool.lightType = lightType;
                tool.color = color;
                tool.range = range;
                tool.spotAngle = spotAngle;
                tool.intensity = intensity;
                tool.shadowType = shadowType;
                tool.shadowBias = shadowBias;
                tool.shadowNearPlane = shadowNearPlane;

                FlashlightToolInputBindingsDesktop desktopInputBindings = controller.AddComponent<FlashlightToolInputBindingsDesktop>();
                desktopInputBindings.tool = tool;
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.MOBILE_HANDHELD)
            {
                FlashlightTool tool = controller.AddComponent<FlashlightTool>();
                tool.lightType = lightType;
                tool.color = color;
                tool.range = range;
                tool.spotAngle = spotAngle;
                tool.intensity = intensity;
                tool.shadowType = shadowType;
                tool.shadowBias = shadowBias;
                tool.shadowNearPlane = shadowNearPlane;

                // The mobile tool starts as a disabled component.
                // FlashlightToolInputBindingsMobiles returns early from Update while tool.enabled
                // is false, so the light follows touches only once something enables the
                // component.
                tool.enabled = false;

                FlashlightToolInputBindingsMobiles mobileInputBindings = controller.AddComponent<FlashlightToolInputBindingsMobiles>();
                mobileInputBindings.tool = tool;
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_STANDING || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_SEATED || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_SEATED_SINGLE_ONLY)
            {
                //if HMD hand -> dont enable tool
                if (controller.GetComponent<InputAdapterHMDHand>() == null) 
                {
                    // Only non-hand HMD controllers get a flashlight. A tracked hand skips this
                    // block and ends up with no FlashlightTool.
                    FlashlightTool tool = controller.AddComponent<FlashlightTool>();
                    tool.lightType = lightType;
                    tool.color = color;
                    tool.range = range;
                    tool.spotAngle = spotAngle;
                    tool.intensity = intensity;
                    tool.shadowType = shadowType;
                    tool.shadowBias = shadowBias;
                    tool.shadowNearPlane = shadowNearPlane;

                    FlashlightToolInputBindingsHMD hmdInputBindings = controller.AddComponent<FlashlightToolInputBindingsHMD>();
                    // GetComponent returns null if the controller has no adapter, and the HMD
                    // bindings then return at the top of every Update.
                    hmdInputBindings.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                    hmdInputBindings.tool = tool;
                }
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.FLYSTICK)
            {
                FlashlightTool tool = controller.AddComponent<FlashlightTool>();
                tool.lightType = lightType;
                tool.color = color;
                tool.range = range;
                tool.spotAngle = spotAngle;
                tool.intensity = intensity;
                tool.shadowType = shadowType;
                tool.shadowBias = shadowBias;
                tool.shadowNearPlane = shadowNearPlane;

                FlashlightToolInputBindingsFlystick flystickInputBindings = controller.AddComponent<FlashlightToolInputBindingsFlystick>();
                // Same adapter lookup as the HMD branch. A null result leaves the Flystick
                // bindings inert.
                flystickInputBindings.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                flystickInputBindings.tool = tool;
            }
        }
    }
}
