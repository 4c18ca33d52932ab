/*
 * A radial context menu for picking one of a controller's tools, plus a Nav button that opens the
 * NavigationContextMenu on the same GameObject as a submenu. When the scene finishes initializing,
 * it disables every tool initialized for this controller and keeps those named in the active
 * scene's tool descriptions, with editing tools kept only in editable scenes. It then rebuilds its
 * buttons and selects the RayPointerTool as the default. selectedTool records the enabled tool,
 * and SelectTool disables that tool before enabling the next one. A small non-interactive button
 * shows the selected tool's icon in a screen corner on desktop, or beside the controller
 * otherwise.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Hands;
using IxsaRa.InputSystem;
using IxsaRa.OldUI;

namespace IxsaRa.Core
{
    public class ToolSelectionContextMenu : ContextMenuBaseClass
    {
        float iconSize = 60f;

        /// <summary>
        /// Created in Start, so it is null until then. That is why EnableTool checks it before
        /// setting the image.
        /// </summary>
        NetworkButton selectedToolIconButton;
        GameObject selectedToolIconGO;

        /// <summary>
        /// Set when a tool is enabled. EnableTool with false resets it to null whichever tool is
        /// passed, so after the disabling loop in OnSceneInitDoneEvent it is null.
        /// </summary>
        ToolBaseClass selectedTool;

        /// <summary>
        /// Rebuilt by InitToolEntries and searched by EnableDefaultTool.
        /// </summary>
        List<ToolBaseClass> availableToolList = new List<ToolBaseClass>();

        public string navigationSubmenuSpritePath = "Textures/Icons/compass";

        enum SubMenuType
        {
            NONE,
            NAVIGATION,
        }

        /// <summary>
        /// Set to NAVIGATION by the Nav button, used by the next OpenContextMenu call, and then
        /// reset to NONE.
        /// </summary>
        SubMenuType requestedSubMenuType = SubMenuType.NONE;

        /// <summary>
        /// AddComponent runs Awake immediately, so both singletons must exist when the initializer
        /// adds this menu. The scene-init event can therefore arrive before Start.
        /// </summary>
        void Awake()
        {
            ApplicationManager.instance.guiVisibilityChangedEvent.AddListener(OnGuiVisibilityChanged);
            SceneManager.instance.sceneInitDoneEvent.AddListener(OnSceneInitDoneEvent);
        }

        public override void Start()
        {
            base.Start();

            menuCanvas.gameObject.name += "_ToolSelectionContextMenu";

            // Screen-space variant: an overlay canvas with a 25×25 panel anchored at (1,1), which
            // is the top-right corner of the screen.
            if (screenSpaceMenuFlag == true)
            {
                selectedToolIconGO = Instantiate(Resources.Load("UIElements/LocalNetworkCanvas", typeof(GameObject)), transform, false) as GameObject;
                selectedToolIconGO.name += "_SelectedToolIcon";
                selectedToolIconGO.GetComponent<NetworkCanvas>().SetRenderMode(RenderMode.ScreenSpaceOverlay);

                GameObject panelGO = Instantiate(Resources.Load("UIElements/LocalNetworkPanel", typeof(GameObject)), selectedToolIconGO.transform, false) as GameObject;
                panelGO.name += "_SelectedToolIcon";
                NetworkPanel panel = panelGO.GetComponent<NetworkPanel>();
                panel.SetDimensions(new Vector2(25f, 25f));
                panel.SetTransform(new Vector3(0f, 0f, 0f));
                panel.SetAnchor(new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f));

                // panelGO is reused here for the button, which is parented under the panel it held
                // until now.
                panelGO = Instantiate(Resources.Load("UIElements/LocalNetworkButton", typeof(GameObject)), panelGO.transform, false) as GameObject;
                panelGO.name += "_SelectedToolIcon";
                selectedToolIconButton = panelGO.GetComponent<NetworkButton>();
                selectedToolIconButton.SetDimensions(new Vector2(25f, 25f));
                selectedToolIconButton.SetText("");
                // Display only: the button shows the selected tool's icon and cannot be clicked.
                selectedToolIconButton.SetInteractable(false);

                // The initial visibility follows the global GUI flag, and OnGuiVisibilityChanged
                // keeps it in step afterwards.
                selectedToolIconGO.SetActive(ApplicationManager.instance.guiVisibilityFlag);
            }
            else
            {
                Transform parentTransform = transform;

                // For tracked hands the icon is attached to the palm joint instead of the
                // controller.
                if (GetComponent<InputAdapterHMDHand>() != null)
                {
                    parentTransform = GetPalm().transform;
                }

                selectedToolIconGO = Instantiate(Resources.Load("UIElements/LocalNetworkCanvas", typeof(GameObject)), parentTransform, false) as GameObject;
                selectedToolIconGO.name += "_SelectedToolIcon";
                // A fixed local offset of (-0.08, 0.04, 0) from the parent.
                selectedToolIconGO.GetComponent<NetworkCanvas>().SetTransform(new Vector3(-0.08f, 0.04f, 0f));

                GameObject panelGO = Instantiate(Resources.Load("UIElements/LocalNetworkPanel", typeof(GameObject)), selectedToolIconGO.transform, false) as GameObject;
                panelGO.name += "_SelectedToolIcon";
                panelGO.GetComponent<NetworkPanel>().SetDimensions(new Vector2(40f, 40f));

                panelGO = Instantiate(Resources.Load("UIElements/LocalNetworkButton", typeof(GameObject)), panelGO.transform, false) as GameObject;
                panelGO.name += "_SelectedToolIcon";
                selectedToolIconButton = panelGO.GetComponent<NetworkButton>();
                selectedToolIconButton.SetDimensions(new Vector2(40f, 40f));
                selectedToolIconButton.SetText("");
                selectedToolIconButton.SetInteractable(false);

                selectedToolIconGO.SetActive(ApplicationManager.instance.guiVisibilityFlag);

                if (GetComponent<InputAdapterHMDHand>() != null)
                {
                    // On hands the icon object exists and is still toggled by GUI visibility, but
                    // its Canvas is disabled, so nothing is drawn.
                    selectedToolIconGO.GetComponent<Canvas>().enabled = false;
                }
            }

            // A tool selected before the icon existed gets its image now.
            if (selectedTool != null)
            {
                selectedToolIconButton.SetImage(selectedTool.iconPath);
            }

            // Adds help lines only when an input-bindings display exists.
            if (InfoDisplayManager.instance.inputBindingsDisplay != null)
            {
                InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("");
                InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("<b>Tool Selector Bindings</b>");
                InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("Left CTRL: Open Tool Selection Menu");
                InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("Mouse-Left: Operate selected Tool");
            }
        }

        void OnSceneInitDoneEvent()
        {
            // Disables every tool initialized for this controller first. InitToolEntries disables
            // the kept tools again and then picks the default.
            foreach (ToolBaseClass tool in InteractionSetupInitializer.instance.GetInitializedTools(gameObject))
            {
                EnableTool(tool, false);
            }

            //init ToolEntry
            List<ToolBaseClass> toolsToInitList = new List<ToolBaseClass>();

            // A tool is kept once for each description whose name matches its toolName. If a name
            // appears twice in the descriptions, the tool gets two buttons.
            foreach (ToolBaseClass tool in InteractionSetupInitializer.instance.GetInitializedTools(gameObject))
            {
                //check if tool is active in active scene
                foreach (Core.ToolDescription toolDescription in SceneManager.instance.GetActiveSceneDescription().toolSettings.toolDescriptions)
                {
                    if (toolDescription.name == tool.toolName)
                    {
                        // These three tools are offered only when the scene is editable. Every
                        // other matched tool is always offered.
                        if (toolDescription.name == "CreateAnnotationTool" || toolDescription.name == "CreateContentFrameTool" || toolDescription.name == "EditTool")
                        {
                            if (SceneManager.instance.GetEditableFlag() == true)
                            {
                                toolsToInitList.Add(tool);
                            }
                        }
                        else
                        {
                            toolsToInitList.Add(tool);
                        }
                    }
                }
            }

            InitToolEntries(toolsToInitList);
        }

        /// <summary>
        /// Clears earlier buttons and the tool list first, so it can run again for a new scene. The
        /// canvas is enabled while buttons are added and laid out, then hidden.
        /// </summary>
        private void InitToolEntries(List<ToolBaseClass> list)
        {
            ClearAllButtons();
            availableToolList.Clear();

            menuCanvas.SetEnableFlag(true);

            AddCenterButton();

            foreach(ToolBaseClass tool in list)
            {
                availableToolList.Add(tool);

                // A blank or whitespace icon path is passed on as "". Otherwise both branches add
                // the same kind of button.
                if (string.IsNullOrWhiteSpace(tool.iconPath))
                {
                    // Each foreach iteration has its own tool variable, so each lambda selects the
                    // tool of its own button.
                    AddButton(tool.toolName, iconSize, iconSize, 0.14f, "", true, new Action(() => { SelectTool(tool); }));
                }
                else
                {
                    AddButton(tool.toolName, iconSize, iconSize, 0.14f, tool.iconPath, true, new Action(() => { SelectTool(tool); }));
                }

                //disable tool
                EnableTool(tool, false);
            }

            // The Nav button always comes after the tool buttons.
            AddButton("Nav", iconSize, iconSize, 0.14f, navigationSubmenuSpritePath, true, PrepareNavigationSubContextMenu);

            InitRadialButtons();
            menuCanvas.SetEnableFlag(false);

            // Selects the RayPointerTool if it is in the list. If it is not, no tool remains
            // enabled.
            EnableDefaultTool();
        }

        void OnGuiVisibilityChanged(bool flag)
        {
            // Keeps the selected-tool icon in step with the global GUI visibility.
            selectedToolIconGO.SetActive(flag);
        }

        public void EnableDefaultTool()
        {
            foreach(ToolBaseClass tool in availableToolList)
            {
                // Matches only the RayPointerTool on this GameObject. If it has none, GetComponent
                // gives null, nothing matches, and no tool is selected.
                if (tool == GetComponent<RayPointerTool>())
                {
                    SelectTool(tool);
                    return;
                }
            }
        }

        /// <summary>
        /// After Nav is clicked, the next open shows the navigation submenu instead of this menu,
        /// and the one after that shows this menu again because the request is cleared here.
        /// </summary>
        public override void OpenContextMenu(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            if (requestedSubMenuType == SubMenuType.NONE)
            {
                base.OpenContextMenu(pos, rot, scale);
            }
            else if (requestedSubMenuType == SubMenuType.NAVIGATION)
            {
                OpenNavigationSubContextMenu(pos, rot, scale);
            }

            requestedSubMenuType = SubMenuType.NONE;
        }

        void PrepareNavigationSubContextMenu()
        {
            // Repeated Nav clicks are ignored until the next open has used the request.
            if (requestedSubMenuType != SubMenuType.NONE)
            {
                return;
            }

            requestedSubMenuType = SubMenuType.NAVIGATION;
            // Turns off this menu's ray pointer and shows the navigation menu's icon, marking that
            // the next open goes to the submenu.
            rayPointer.Enable(false);

            activeSubContextMenu = GetComponent<NavigationContextMenu>();

            if (activeSubContextMenu != null)
            {
                activeSubContextMenu.EnableMenuIcon(true);
            }
        }

        void OpenNavigationSubContextMenu(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            // Looked up again at open time. If the GameObject has no NavigationContextMenu, the
            // open does nothing.
            activeSubContextMenu = GetComponent<NavigationContextMenu>();

            if (activeSubContextMenu != null)
            {
                activeSubContextMenu.activeParentContextMenu = this;
                activeSubContextMenu.OpenContextMenu(pos, rot, scale);
            }
        }

        /// <summary>
        /// If the component is already in the requested state, only SettingsTool and
        /// SceneSelectionTool react, by firing enableEvent again; other tools are left as they are.
        /// Otherwise the component's enabled flag is flipped. In both cases selectedTool and the
        /// icon are updated afterwards.
        /// </summary>
        void EnableTool(ToolBaseClass tool, bool flag)
        {
            if (tool.enabled == flag)
            {
                if (tool.GetType() == typeof(SettingsTool) || tool.GetType() == typeof(SceneSelectionTool))
                {
                    tool.enableEvent.Invoke(flag);
                }
            }
            else
            {
                tool.enabled = flag;
            }


            if (flag == true)
            {
                selectedTool = tool;
                if (selectedToolIconButton != null)
                {
                    selectedToolIconButton.SetImage(tool.iconPath);
                }
            }
            else
            {
                selectedTool = null;
            }
        }

        public void SelectTool(ToolBaseClass tool)
        {
            if (selectedTool != null)
            {
                // Picking the already selected Settings or SceneSelection tool keeps it enabled
                // and re-fires its enableEvent. Picking any other tool that is already selected
                // disables it and enables it again.
                if (tool == selectedTool && (tool.GetType() == typeof(SettingsTool) || tool.GetType() == typeof(SceneSelectionTool)))
                {
                    EnableTool(selectedTool, true);
                    return;
                }

                EnableTool(selectedTool, false);
            }

            EnableTool(tool, true);
        }

        /// <summary>
        /// Needs an XRHandSkeletonDriver on this object. Returns the palm joint's GameObject, or
        /// null if no reference is for the palm.
        /// </summary>
        GameObject GetPalm()
        {
            XRHandSkeletonDriver driver = transform.GetComponent<XRHandSkeletonDriver>();

            //xrhandjointid.Palm
            foreach (JointToTransformReference refe in driver.jointTransformReferences)
            {
                if (refe.xrHandJointID == XRHandJointID.Palm)
                {
                    return refe.jointTransform.gameObject;
                }
            }
            return null;
        }
    }
}
