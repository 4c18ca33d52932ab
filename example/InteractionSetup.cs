using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;
using UnityEngine;

namespace IxsaRa.Example
{
    /// <summary>
    /// The start scene's interaction part: the InteractionSetupInitializer with the tool initializers the
    /// scene holds (each registers its tool for the Scene state), the navigation-invite manager among the
    /// scene's modules, and the pointer initializer: once the desktop rig exists it gets its mouse interaction
    /// origin, which PointersAndInteractionsInitializer equips for the device type, and on first entering the Scene state the registered tools are
    /// initialised on every interaction origin.
    /// </summary>
    public static class InteractionSetup
    {
        public static GameObject InteractionGO;

        public static void Build(StartScene s)
        {
            InteractionGO = new GameObject("InteractionSetup");
            InteractionGO.SetActive(false);
            InteractionGO.transform.SetParent(s.ManagersGO.transform, false);
            InteractionGO.AddComponent<InteractionSetupInitializer>();
            var pointers = InteractionGO.AddComponent<PointersAndInteractionsInitializer>();
            var scene = new List<ApplicationManager.SessionState> { ApplicationManager.SessionState.SCENE };
            InteractionGO.AddComponent<RayPointerToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<MeasurementToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<ScribbleToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<FlashlightToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<SettingsToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<SceneSelectionToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<CreateAnnotationToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<CreateContentFrameToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<EditToolInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<NavigationContextMenuInitializer>().supportedSessionStatesList = scene;
            InteractionGO.AddComponent<ToolSelectionContextMenuInitializer>().supportedSessionStatesList = scene;
            InteractionGO.SetActive(true);

            // the content loaders' networked hierarchy roots (scene content is parented under them)
            foreach (var loader in new[] { "GLoDLoader", "NexusLoader" })
            {
                var h = s.LoadersGO.transform.Find(loader).gameObject.AddComponent<TelneMex.NetworkHierarchyObject>();
                h.registrationMode = TelneMex.NetworkRegistrationMode.Link;
                h.networkName = loader;
            }

            var dockingAudio = new GameObject("DockingAudio");
            dockingAudio.transform.SetParent(s.SceneGO.transform, false);
            dockingAudio.AddComponent<AudioSource>();
            dockingAudio.AddComponent<DockingAudioHandler>();

            var invites = new GameObject("NavigationInvitationManager");
            invites.transform.SetParent(s.SceneGO.transform, false);
            invites.AddComponent<AudioSource>();
            invites.AddComponent<NavigationInviteManager>();
            // the other users' invites arrive as this prefab (by its network name)
            s.NetworkGO.GetComponent<TelneMex.PrefabList>().prefabs.Add(Resources.Load<GameObject>("Prefabs/NetworkNavigationInvitePose"));
            // what the program spawns FromLocal reaches the other clients as these prefabs (by their network names)
            foreach (var path in new[] { "Prefabs/NetworkLineRenderer", "Prefabs/NetworkGeometryPrimitive", "Prefabs/NetworkGeometryPrefab", "Prefabs/TransformableUIText", "NetworkLight",
                "UIElements/NetworkCanvas", "UIElements/NetworkPanel", "UIElements/NetworkButton", "UISettingsMenu", "UISceneSelectionMenu",
                "Annotations/UILabelAnnotation", "Annotations/UIContentFrame", "Annotations/UIInstruction" })
                s.NetworkGO.GetComponent<TelneMex.PrefabList>().prefabs.Add(Resources.Load<GameObject>(path));

            var vsInit = s.ViewingGO.GetComponent<ViewingSetupModuleInitializer>();
            vsInit.viewingAndNavigationSetupInitializedEvent.AddListener(() =>
            {
                AddInteractionOrigin(ViewingSetupManager.instance.GetViewingSetup(), pointers);
                // the navigation platform's snapping extension (the snapping menu and POIs look it up there)
                var platform = Navigation.NavigationInitializer.instance.GetNavigationPlatform();
                if (platform != null && platform.GetComponent<NavigationPlatformPoseSetterExtension>() == null)
                    platform.gameObject.AddComponent<NavigationPlatformPoseSetterExtension>();
            });
            ViewingSetup toolsSetUpOn = null; // the rig whose origins hold the Scene state's tools (they stay on them between sessions)
            s.ApplicationManager.sessionStateChangedEvent.AddListener((now, before) =>
            {
                if (now != ApplicationManager.SessionState.SCENE || now == before || toolsSetUpOn == ViewingSetupManager.instance.GetViewingSetup())
                    return;
                toolsSetUpOn = ViewingSetupManager.instance.GetViewingSetup();
                // the menus' look, as the scene's MenuManager holds it
                if (MenuManager.instance.GetActiveMenuStyle() == null)
                {
                    MenuManager.instance.AddMenuStyle("Default", new OldUI.MenuStyle(), false);
                    MenuManager.instance.SetMenuStyle("Default");
                }
                InteractionSetupInitializer.instance.InitToolSetup(ViewingSetupManager.instance.GetViewingSetup(), now);
            });
        }

        /// <summary>The mouse pointer of a desktop rig: an origin at the camera carrying the ray pointer.</summary>
        static void AddInteractionOrigin(ViewingSetup vs, PointersAndInteractionsInitializer pointers)
        {
            if (vs == null || vs.interactionOriginList.Count > 0)
                return;
            var origin = new GameObject("MouseInteractionOrigin");
            origin.transform.SetParent(vs.GetCameraGO(0).transform, false);
            vs.interactionOriginList.Add(origin);
            // the pointer initializer equips it for the device type: pointer and ray pointer, on the desktop the mouse proxy
            pointers.InitInteractors(vs);
        }
    }
}
