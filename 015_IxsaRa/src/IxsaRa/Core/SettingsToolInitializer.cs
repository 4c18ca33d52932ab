/*
 * Attaches a SettingsTool and one device-specific input-binding component to a controller object,
 * based on the viewing setup's device type. Every branch gives the tool UI-only raycasting, so it
 * reaches menu widgets and ignores scene geometry. Each branch then hands the tool to its bindings
 * component, which turns mouse, touch, trigger or gesture input into calls on the tool. The
 * desktop and flystick tools stay enabled. The mobile and HMD tools are switched off right after
 * creation, so their bindings ignore input until the component is enabled again.
 */
using IxsaRa.Core;
using UnityEngine;


using UnityEngine.Events;
using UnityEngine.InputSystem;
using static IxsaRa.Core.SettingsTool;
using IxsaRa.RayPointer;
using UnityEngine.InputSystem.EnhancedTouch;

using IxsaRa.InputSystem;

using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class SettingsToolInitializer : IxsaRa.Core.ToolInitializerBaseClass
    {
        public ScriptableObject activateGesture;
        public UnityEngine.UI.Image image;
        /// <summary>
        /// ToolInitializerBaseClass.OnEnable registers this method with InteractionSetupInitializer
        /// once for each supported session state. A device type that matches none of the branches
        /// leaves the controller untouched.
        /// </summary>
        public override void InitTool(GameObject controller, ViewingSetup viewingSetup)
        {
            if (viewingSetup.deviceType == ViewingSetup.DeviceType.DesktopClient)
            {
                // Desktop and mobile rays are cast from this first camera. If it is missing, the
                // controller gets neither a tool nor bindings.
                GameObject mainCameraGo = viewingSetup.GetCameraGO(0);
                if (mainCameraGo != null)
                {
                    // When the controller is active, AddComponent runs ToolBaseClass.Awake
                    // immediately. That sets toolName and registers the tool with
                    // InteractionSetupInitializer before any settings below are applied.
                    SettingsTool settingsTool = controller.AddComponent<SettingsTool>();
                    settingsTool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    settingsTool.rayLength = 100.0f;
                    settingsTool.rayWidth = 0.015f;
                    settingsTool.intersectionSphereSize = 0.03f;
                    // In ToolBaseClass these calls only store flags while enabledFlag is false.
                    // Enable(true) later pushes them to the ray pointer together with the length,
                    // width and sphere size.
                    settingsTool.EnableGeometryRaycast(false);
                    settingsTool.EnableUIRaycast(true);

                    // The bindings fields are assigned after AddComponent but before the
                    // component's Start runs. Start needs tool to subscribe to menuOpenEvent,
                    // while Awake has already looked up the mouse actions.
                    SettingsToolInputBindingsDesktop settingsToolInputBindingsDesktop = controller.AddComponent<SettingsToolInputBindingsDesktop>();
                    settingsToolInputBindingsDesktop.tool = settingsTool;
                    settingsToolInputBindingsDesktop.mainCamera = mainCameraGo.GetComponent<Camera>();
                }
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.MobileClient)
            {
                GameObject mainCameraGo = viewingSetup.GetCameraGO(0);
                if (mainCameraGo != null)
                {
                    SettingsTool settingsTool = controller.AddComponent<SettingsTool>();
                    settingsTool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    settingsTool.rayLength = 100.0f;
                    settingsTool.rayWidth = 0.015f;
                    settingsTool.intersectionSphereSize = 0.03f;
                    settingsTool.EnableGeometryRaycast(false);
                    settingsTool.EnableUIRaycast(true);

                    SettingsToolInputBindingsMobiles settingsToolInputBindingsMobiles = controller.AddComponent<SettingsToolInputBindingsMobiles>();
                    settingsToolInputBindingsMobiles.tool = settingsTool;
                    settingsToolInputBindingsMobiles.mainCamera = mainCameraGo.GetComponent<Camera>();
                    // Disabling the component runs ToolBaseClass.OnDisable, which calls
                    // Enable(false) and raises enableEvent(false). The mobile bindings skip Update
                    // while tool.enabled is false, so touches are ignored until the component is
                    // re-enabled.
                    settingsTool.enabled = false;
                }
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_Controller || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_Hand || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_Cardboard)
            {
                // The hand adapter is checked first, so a controller carrying both adapter types
                // gets the hand bindings. A controller with neither adapter gets no tool.
                if (controller.GetComponent<InputAdapterHMDHand>() != null)
                {
                    SettingsTool settingsTool = controller.AddComponent<SettingsTool>();
                    settingsTool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    // Head-mounted and flystick rays are shorter and thinner than the screen-based
                    // ones: 25 m by 0.01 m instead of 100 m by 0.015 m.
                    settingsTool.rayLength = 25.0f;
                    settingsTool.rayWidth = 0.01f;
                    settingsTool.intersectionSphereSize = 0.03f;
                    settingsTool.EnableGeometryRaycast(false);
                    settingsTool.EnableUIRaycast(true);
                    settingsTool.enabled = false;

                    SettingsToolInputBindingsHMDHand settingsToolInputBindingsHMDHand = controller.AddComponent<SettingsToolInputBindingsHMDHand>();
                    // The above-head grab gesture is optional. When it is found among the
                    // children, its complexGesturePerformed event calls ActivateTool on the
                    // bindings; otherwise nothing here wires a gesture to the tool.
                    var grab = controller.GetComponentInChildren<GrabFromAboveHead>();
                    if (grab != null)
                        grab.complexGesturePerformed.AddListener(settingsToolInputBindingsHMDHand.ActivateTool);
                    settingsToolInputBindingsHMDHand.tool = settingsTool;
                }
                else if (controller.GetComponent<InputAdapterHMDController>() != null)
                {
                    SettingsTool settingsTool = controller.AddComponent<SettingsTool>();
                    settingsTool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    settingsTool.rayLength = 25.0f;
                    settingsTool.rayWidth = 0.01f;
                    settingsTool.intersectionSphereSize = 0.03f;
                    settingsTool.EnableGeometryRaycast(false);
                    settingsTool.EnableUIRaycast(true);
                    settingsTool.enabled = false;

                    SettingsToolInputBindingsHMD settingsToolInputBindingsFull = controller.AddComponent<SettingsToolInputBindingsHMD>();
                    // The HMD bindings poll buttons and trigger values from this adapter every
                    // frame.
                    settingsToolInputBindingsFull.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                    settingsToolInputBindingsFull.tool = settingsTool;
                }
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.Flystick)
            {
                // Unlike the other branches, this one checks neither a camera nor an adapter and
                // leaves the tool component enabled.
                SettingsTool settingsTool = controller.AddComponent<SettingsTool>();
                settingsTool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                settingsTool.rayLength = 25.0f;
                settingsTool.rayWidth = 0.01f;
                settingsTool.intersectionSphereSize = 0.03f;
                settingsTool.EnableGeometryRaycast(false);
                settingsTool.EnableUIRaycast(true);

                SettingsToolInputBindingsFlystick settingsToolInputBindingsFlystick = controller.AddComponent<SettingsToolInputBindingsFlystick>();
                settingsToolInputBindingsFlystick.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                settingsToolInputBindingsFlystick.tool = settingsTool;
            }
        }
    }
}
