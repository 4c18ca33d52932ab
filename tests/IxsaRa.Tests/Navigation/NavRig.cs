/*
 * Builds the start scene's manager objects inside an inactive Managers object and fills their
 * private fields by reflection. It then activates the object, so the components wake up with the
 * action asset already set. Init creates the viewing setup module, lets an optional callback
 * adjust the NavigationInitializer, runs the module's Init and keeps the viewing setup and
 * platform it produced. The remaining helpers press, release and set values on the asset's actions
 * by name, and step frames.
 */
using System.Collections.Generic;
using System.Reflection;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;
using LayerControl;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace IxsaRa.Tests.Navigation
{
    /// <summary>The start scene's viewing/navigation objects as a scene holds them: input manager with the app's
    /// action asset, curtain, background, the two initializers; then the module initializer's Init.</summary>
    public sealed class NavRig
    {
        /// <summary>
        /// Created once per rig and shared by the InputManager and by Action.
        /// </summary>
        public readonly InputActionAsset Asset;
        public ViewingSetup ViewingSetup;
        public NavigationPlatform Platform;

        public NavRig()
        {
            Asset = IxsaRa.Example.StartScene.CreateInputActions();

            var managers = new GameObject("Managers");
            managers.SetActive(false);
            var input = managers.AddComponent<InputManager>();
            Set(input, "ixsaraIA", Asset);
            Set(input, "inputActions", new List<InputActionAsset> { Asset });
            managers.AddComponent<CurtainControllerFallback>();
            managers.AddComponent<BackgroundController>();
            managers.AddComponent<LoadingScreenController>();
            managers.AddComponent<global::TelneMex.NetworkConnection>(); // not connected: network properties apply locally
            managers.SetActive(true);
        }

        /// <summary>
        /// With these flags, GetField finds public and private fields declared on the runtime type,
        /// but not private fields of base classes; a missing field makes this throw on the null
        /// result.
        /// </summary>
        public static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

        public static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// FindAction returns null for an unknown name, so Press, Release and Value then throw.
        /// </summary>
        public InputAction Action(string name) => Asset.FindAction(name);

        /// <summary>Bootstraps viewing + navigation the way ViewingSetupModuleInitializer does at start.</summary>
        public NavRig Init(ViewingSetup.DeviceType device, NavigationSetupType.Type nav, System.Action<NavigationInitializer> scene = null)
        {
            var go = new GameObject("ViewingSetupModule");
            var vsm = go.AddComponent<ViewingSetupManager>();
            var ni = go.AddComponent<NavigationInitializer>();
            var init = go.AddComponent<ViewingSetupModuleInitializer>();
            init.viewingSetupManager = vsm;
            init.navigationInitializer = ni;
            // Runs before Init, so any fields it sets are in place when Init reads them.
            scene?.Invoke(ni);
            init.Init(device, nav);
            ViewingSetup = vsm.GetViewingSetup();
            Platform = ni.GetNavigationPlatform();
            // One frame runs before the rig is returned, and returning this allows chaining after
            // the constructor.
            Player.Step(1f / 60f);
            return this;
        }

        public void Press(string action) => Action(action).Press();
        public void Release(string action) => Action(action).Release();
        public void Value(string action, object value) => Action(action).SetValue(value);
        /// <summary>
        /// dt defaults to 1/60 s per frame.
        /// </summary>
        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Player.Step(dt); }
    }
}
