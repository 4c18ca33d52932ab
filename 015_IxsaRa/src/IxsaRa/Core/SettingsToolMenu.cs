/*
 * Drives the local user's settings window. LockMenu does the setup: it marks the settings panels,
 * claims the UI board and locks it and each networked child once they register, keeps the title
 * showing the user's alias, and wires the close and back-to-lobby buttons. Closing destroys the
 * parent DragHandle object. OnDestroy then fires destroyEvent and removes the alias listener.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TelneMex;
using IxsaRa.UI;
using IxsaRa.Utility;

namespace IxsaRa.Core
{
    /// <summary>
    /// This class provides the user interface for adjusting local user settings.
    /// The settings panels are instances of SettingsPanel.
    /// </summary>
    public class SettingsToolMenu : MonoBehaviour
    {
        public UnityEvent destroyEvent = new UnityEvent();

        private UIBoard uiBoard;
        private Button backToLobbyButton;
        private UnityAction<string> userAliasChangedListener;
        public GameObject tabButtonsPanel;

        /// <summary>
        /// Every panel in this list gets initialize set to true when LockMenu runs.
        /// </summary>
        public List<SettingsPanel> settingsPanels;


        private void Awake()
        {
            uiBoard = GetComponent<UIBoard>();
        }

        private void Start()
        {
            
        }

        /// <summary>
        /// Must run after Awake, since it uses the board found there. Nothing in this class calls
        /// it.
        /// </summary>
        public void LockMenu()
        {
            foreach (var panel in settingsPanels)
            {
                panel.initialize = true;
            }

            uiBoard.TakeOwnership();
            // Locking waits for the registered event, so it takes effect once the board is
            // registered.
            uiBoard.registered.AddListener(() =>{
                LockUIElement(uiBoard);
            });
            // The title has two lines: "Settings", then "by" followed by the alias in angle
            // brackets.
            uiBoard.SetText(string.Format("Settings\nby <{0}>", UserManager.instance.GetLocalUser().GetUserAlias()));
            // The listener is removed on destroy, so the board title follows later alias changes while
            // the menu exists.
            userAliasChangedListener = (string userAlias) => {
                uiBoard.SetText(string.Format("Settings\nby <{0}>", userAlias));
            };
            UserManager.instance.GetLocalUser().userAliasChangedEvent.AddListener(userAliasChangedListener);
            LockUIElements();
            Utility.Utility.FindRecursive(this.gameObject, "NetworkButton_close").GetComponent<Button>().onClick.AddListener(CloseMenu);
            backToLobbyButton = Utility.Utility.FindRecursive(this.gameObject, "Button_BackToLobby").GetComponent<Button>();
            // Order: the menu is closed, the label annotations, content frames and instructions
            // are cleared, and only then is the session state set to LOBBY.
            backToLobbyButton.onClick.AddListener(() =>
            {
                CloseMenu();
                LabelAnnotationsManager.instance.Clear();
                ContentFramesManager.instance.Clear();
                InstructionsManager.instance.Clear();
                ApplicationManager.instance.SetSessionState(ApplicationManager.SessionState.LOBBY);
            });

            // Tab buttons get audio only when the board carries a UIAudioSourceManager.
            if (uiBoard.gameObject.GetComponent<UIAudioSourceManager>() != null)
            {
                RegisterTabButtonsElementsAudioManager();
            }
        }

        private void RegisterTabButtonsElementsAudioManager() {
            // The true argument includes inactive tab buttons, so hidden tabs are wired too.
            UIInteractable[] uiInteractableArray = tabButtonsPanel.GetComponentsInChildren<UIInteractable>(true);

            foreach (var uiInteractable in uiInteractableArray)
            {
                uiInteractable.RegisterAudioSourceManager(uiBoard.gameObject.GetComponent<UIAudioSourceManager>());
            }
        }

        private void OnDestroy()
        {
            destroyEvent.Invoke();
            // The listener exists only if LockMenu ran, hence the null check.
            if (userAliasChangedListener != null)
            {
                UserManager.instance.GetLocalUser().userAliasChangedEvent.RemoveListener(userAliasChangedListener);
            }
        }

        public void CloseMenu()
        {
            // close menu
            DragHandle dragHandle = transform.parent.gameObject.GetComponent<DragHandle>();

            if (!dragHandle.IsOwnedByMe())
            {
                dragHandle.TakeOwnership();
            }

            Destroy(dragHandle.gameObject);
        }


        private void LockUIElements()
        {
            // Includes inactive children, and the menu's own GameObject if it has the component.
            // Each one is locked when its own registered event fires, not now.
            List<NetworkHierarchyObject> networkHierarchyObjectsScriptList = transform.GetComponentsInChildren<NetworkHierarchyObject>(true).ToList<NetworkHierarchyObject>();
            foreach (NetworkHierarchyObject networkHierarchyObjectScript in networkHierarchyObjectsScriptList)
            {
                networkHierarchyObjectScript.registered.AddListener(() => {
                    LockUIElement(networkHierarchyObjectScript);
                });
            }
        }

        private void LockUIElement(NetworkHierarchyObject networkHierarchyObject)
        {
            // Ownership is taken before Lock is called.
            networkHierarchyObject.TakeOwnership();
            networkHierarchyObject.Lock(null);
        }
    }
}
