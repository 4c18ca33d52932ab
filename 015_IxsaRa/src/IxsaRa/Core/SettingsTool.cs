/*
 * A tool that shows a settings menu while enabled. Awake links enableEvent to OnEnableEvent and
 * starts the component disabled; enabling instantiates the menu under the MenuManager, and
 * disabling asks the menu to close. When the menu object is destroyed, the tool clears its open
 * flag, sends false through menuOpenEvent, switches the context menu back to its default tool and
 * disables itself.
 */
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.InputSystem;
using IxsaRa.Utility;

namespace IxsaRa.Core
{
    public class SettingsTool : ToolBaseClass
    {
        public bool menuOpenFlag = false;
        public UnityEvent<bool> menuOpenEvent = new UnityEvent<bool>();

        private GameObject menuGO;

        public override void Awake()
        {
            base.Awake();
            sceneObjectDraggingSupport = true;
            uiObjectDraggingSupport = true;
            iconPath = "Textures/Icons/gearwheel";

            enableEvent.AddListener(OnEnableEvent);
            enabled = false;
        }

        public override void Enable(bool flag)
        {
            base.Enable(flag);
        }

        public void OpenMenu()
        {
            if (!menuOpenFlag)
            {
                menuOpenFlag = true;

                // If no MenuManager is found, menuOpenFlag still becomes true, true is still sent,
                // and no menu object exists.
                var mm = Utility.Utility.FindRecursive(ApplicationManager.instance.gameObject, "MenuManager");
                if (mm != null)
                {
                    menuGO = Instantiate(Resources.Load("UISettingsMenu", typeof(GameObject)), mm.transform, false) as GameObject;

                    SettingsToolMenu menu = menuGO.GetComponentInChildren<SettingsToolMenu>();
                    menu.destroyEvent.AddListener(OnMenuDestroyEvent);

                    menu.LockMenu();
                }

                menuOpenEvent.Invoke(menuOpenFlag);
            }
            else
            {
                // Sends true again when the menu is already open, so listeners hear every open
                // request.
                menuOpenEvent.Invoke(menuOpenFlag);
            }
        }

        public void CloseMenu()
        {
            // Closing goes through the menu itself. menuOpenFlag is reset only in
            // OnMenuDestroyEvent, which is subscribed to the menu's destroyEvent.
            if (menuGO != null)
                menuGO.GetComponentInChildren<SettingsToolMenu>().CloseMenu();
        }

        public void SetMenuTransform(Vector3 pos, Quaternion rot, Vector3 scale, bool lookAtUser = false)
        {
            if (menuGO != null)
            {
                menuGO.transform.position = pos;
                menuGO.transform.rotation = rot;
                menuGO.transform.localScale = scale;

                if (lookAtUser)
                {
                    menuGO.transform.LookAt(Camera.main.transform);

                    // flip around
                    menuGO.transform.Rotate(0, 180, 0, Space.Self);
                }
            }
        }

        private void OnEnableEvent(bool flag)
        {
            if (flag)
                OpenMenu();
            else
                CloseMenu();
        }

        private void OnMenuDestroyEvent()
        {
            menuOpenFlag = false;
            menuOpenEvent.Invoke(menuOpenFlag);

            ToolSelectionContextMenu contextMenu = GetComponent<ToolSelectionContextMenu>();
            if (contextMenu != null)
                contextMenu.EnableDefaultTool();

            // disable tool
            enabled = false;
        }
    }
}
