/*
 * A radial context menu whose buttons reposition the navigation platform (1:1 scale, home pose,
 * scene center) and, on flat screens, save a POI pose. Start sets the menu's icon path before
 * base.Start, adds the buttons in a fixed order, lays them out with InitRadialButtons, and leaves
 * the canvas hidden until the menu is opened. Each snap action looks up the platform's
 * NavigationPlatformPoseSetterExtension at click time and does nothing if it is absent.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using IxsaRa.Navigation;
using IxsaRa.OldUI;
using IxsaRa.POI;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class NavigationContextMenu : ContextMenuBaseClass
    {
        float iconSize = 60f;
        string snapTo1To1ScaleSpritePath = "Textures/Icons/1to1";
        string snapToSceneCenterSpritePath = "Textures/Icons/nav_origin_goto_overview2_white";
        string snapToHomePoseSpritePath = "Textures/Icons/nav_origin_recal-scene_white";
        string savePOIPoseSpritePath = "Textures/Icons/POI-save_white";

        public override void Start()
        {
            // Assigned ahead of base.Start. Moving it after that call would leave any use of the
            // path inside base.Start with the earlier value.
            contextMenuIconSpritePath = "Textures/Icons/compass";
            base.Start();

            menuCanvas.gameObject.name += "_NavigationContextMenu";

            AddCenterButton();

            // The buttons are added in this order, and each is bound to the method given as the
            // last argument.
            AddButton("SnapTo1To1Scale", iconSize, iconSize, 0.14f, snapTo1To1ScaleSpritePath, true, SnapTo1To1Scale);
            AddButton("SnapToHomePose", iconSize, iconSize, 0.14f, snapToHomePoseSpritePath, true, SnapToHomePose);
            AddButton("SnapToSceneCenter", iconSize, iconSize, 0.14f, snapToSceneCenterSpritePath, true, SnapToSceneCenter);

            // The POI save button is added only when the viewing setup's screen type is FLAT.
            if (ViewingSetupManager.instance.GetViewingSetup().screenType == ViewingSetup.ScreenType.FLAT)
            {
                AddButton("SavePOIPose", iconSize, iconSize, 0.14f, savePOIPoseSpritePath, true, SavePOIPose);
            }


            InitRadialButtons();
            // The menu is built but hidden. It becomes visible through OpenContextMenu, which
            // ToolSelectionContextMenu calls when this menu is used as its navigation submenu.
            menuCanvas.SetEnableFlag(false);
        }

        void SnapToSceneCenter()
        {
            // The platform component is fetched on every click rather than cached, so a setter
            // added later is still found.
            NavigationPlatformPoseSetterExtension setter = NavigationInitializer.instance.GetNavigationPlatform().GetComponent<NavigationPlatformPoseSetterExtension>();

            if (setter != null)
            {
                setter.SnapToSceneCenter();
            }
        }

        void SnapToHomePose()
        {
            NavigationPlatformPoseSetterExtension setter = NavigationInitializer.instance.GetNavigationPlatform().GetComponent<NavigationPlatformPoseSetterExtension>();

            if (setter != null)
            {
                setter.SnapToHomePose();
            }
        }

        void SnapTo1To1Scale()
        {
            NavigationPlatformPoseSetterExtension setter = NavigationInitializer.instance.GetNavigationPlatform().GetComponent<NavigationPlatformPoseSetterExtension>();

            if (setter != null)
            {
                setter.SnapTo1To1Scale();
            }
        }

        void SavePOIPose()
        {
            // Does nothing if no POIManager exists in the scene.
            if (POIManager.instance == null)
            {
                return;
            }

            POIManager.instance.CreateOrUpdatePOIPose();
        }
    }
}
