/*
 * A tool whose activation opens a scene selection menu and whose deactivation closes it. Opening
 * loads the UISceneSelectionMenu prefab from Resources under the object found as MenuManager and
 * listens for the menu's destroy event. When the menu is destroyed, the tool clears its open
 * state, reports false through menuOpenEvent, switches the ToolSelectionContextMenu back to its
 * default tool and turns itself off. Input bindings react to menuOpenEvent by placing the menu
 * through SetMenuTransform.
 */
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.ViewingSetupModule;
using IxsaRa.Utility;


namespace IxsaRa.Core
{
    /// <summary>
    /// The scene selection tool.
    /// </summary>
    public class SceneSelectionTool : ToolBaseClass
    {
        /// <summary>
        /// Multiplies every scale passed to SetMenuTransform; for example 0.5 becomes 0.0015.
        /// </summary>
        float internalMenuScale = 0.003f; // needed because of meter scaling

        /// <summary>
        /// Raised with true after each OpenMenu call and with false when the menu is destroyed.
        /// </summary>
        public UnityEvent<bool> menuOpenEvent = new UnityEvent<bool>();

        bool menuOpenFlag = false;
        GameObject menuGO = null;


        /// <summary>
        /// See original.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            sceneObjectDraggingSupport = false;
            uiObjectDraggingSupport = true;

            iconPath = "Textures/Icons/tiles";

            enableEvent.AddListener(OnEnableEvent);

            // Starts switched off, and the input bindings' Update methods return early until
            // something enables the component.
            this.enabled = false;
        }

        private void OpenMenu()
        {
            // Guards against a second menu; a repeated open only raises menuOpenEvent with true
            // again.
            if(!menuOpenFlag)
            {
                menuOpenFlag = true;

                GameObject menuManagerGO = IxsaRa.Utility.Utility.FindRecursive(ApplicationManager.instance.gameObject, "MenuManager");
                // If no MenuManager is found, no menu is created, yet the open flag stays true and
                // listeners still receive true.
                if(menuManagerGO != null)
                {
                    Object menuObj = Resources.Load("UISceneSelectionMenu", typeof(GameObject));
                    menuGO = Instantiate(menuObj, menuManagerGO.transform, false) as GameObject;
                    menuGO.GetComponentInChildren<SceneSelectionToolMenu>().destroyEvent.AddListener(OnMenuDestroyEvent);
                }
            }

            menuOpenEvent.Invoke(menuOpenFlag);
        }

        /// <summary>
        /// Closes scene selection menu.
        /// </summary>
        public void CloseMenu()
        {
            if(menuGO != null)
            {
                // Closing is handed to the menu itself; the open flag resets only when its destroy
                // event arrives.
                menuGO.GetComponentInChildren<SceneSelectionToolMenu>().CloseMenu();
            }
        }

        /// <summary>
        /// Set menu transform .
        /// </summary>
        /// <param name="pos">New position.</param>
        /// <param name="rot">New rotation.</param>
        /// <param name="scale">New scale.</param>
        /// <param name="lookAtUser">Optional flag, if <c>true</c> face user.</param>
        public void SetMenuTransform(Vector3 pos, Quaternion rot, Vector3 scale, bool lookAtUser = false)
        {
            if(menuGO != null)
            {
                SetTransform(pos, rot, scale * internalMenuScale);
                if(lookAtUser)
                {
                    // LookAt points the menu's forward axis at the camera, and the 180 degree turn
                    // about y then points it away from the camera.
                    menuGO.transform.LookAt(Camera.main.transform);
                    menuGO.transform.Rotate(0, 180, 0);
                }
            }
        }

        private void OnEnableEvent(bool flag)
        {
            if(flag)
                OpenMenu();
            else
                CloseMenu();
        }

        private void OnMenuDestroyEvent()
        {
            // Listeners such as the bindings hear false here, and the tool disables itself last,
            // so its bindings stop handling input.
            menuOpenFlag = false;
            menuOpenEvent.Invoke(menuOpenFlag);

            ToolSelectionContextMenu toolSelectionContextMenu = GetComponent<ToolSelectionContextMenu>();
            if(toolSelectionContextMenu != null)
                toolSelectionContextMenu.EnableDefaultTool();

            this.enabled = false;
        }

        /// <summary>
        /// Set transform.
        /// </summary>
        /// <param name="pos">New position, optional.</param>
        /// <param name="rot">New rotation, optional.</param>
        /// <param name="scale">New scale, optional.</param>
        public void SetTransform(Vector3? pos = null, Quaternion? rot = null, Vector3? scale = null)
        {
            // Each part is set only when it is given, and all values are local to the menu's
            // parent.
            if(pos != null)
                menuGO.transform.localPosition = pos.Value;
            if(rot != null)
                menuGO.transform.localRotation = rot.Value;
            if(scale != null)
                menuGO.transform.localScale = scale.Value;
        }
    }
}
