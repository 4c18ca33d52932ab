/*
 * For the owner of the menu object, shows the active room's scenes in a SceneListView and switches
 * the active scene when an entry is activated or the switch button is pressed. Setup waits for the
 * NetworkObject's ready event. Closing destroys the parent DragHandle object, which takes the menu
 * with it and fires destroyEvent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using IxsaRa.UI;
using IxsaRa.Utility;
using TelneMex;
using IxsaRa.Database;


namespace IxsaRa.Core
{
    public class SceneSelectionToolMenu : MonoBehaviour
    {
        private NetworkObject networkObject;
        private SceneListView sceneListView;
        private List<SceneReference> entries;

        public UnityEvent destroyEvent = new UnityEvent();


        private void Awake()
        {
            networkObject = GetComponent<NetworkObject>();
            // Setup runs on the ready event rather than here, since ownership is checked there.
            networkObject.ready.AddListener(OnReadyEvent);
        }

        private void OnReadyEvent() {
            // Peers that do not own the menu wire no listeners and load no list.
            if (networkObject.IsOwnedByMe())
            {
                sceneListView = GetComponentInChildren<SceneListView>();
                if (!sceneListView)
                {
                    Debug.Log("SceneSelectionToolMenu requires a SceneListView child");
                    return;
                }
                sceneListView.OnEntryActivated.AddListener(OpenScene);
                RoomManager.instance.GetSceneListForActiveRoom((List<SceneReference> sceneList) =>
                {
                    entries = sceneList;
                    sceneListView.TakeOwnership();
                    sceneListView.SetEntries(entries);
                    string selectedSceneId = SceneManager.instance.GetActiveSceneID();
                    // FindIndex gives -1 when the active scene is not in the list, and that -1 is
                    // passed as is to SelectEntry and FocusEntry.
                    int indexOfActiveScene = sceneList.FindIndex(x => x.id == selectedSceneId);
                    sceneListView.SelectEntry(indexOfActiveScene);
                    Debug.Log("Focus entry: "+ indexOfActiveScene);
                    sceneListView.FocusEntry(indexOfActiveScene);
                });

                Utility.Utility.FindRecursive(this.gameObject, "CloseButton").GetComponent<Button>().onClick.AddListener(CloseMenu);
                Utility.Utility.FindRecursive(this.gameObject, "SwitchSceneButton").GetComponent<Button>().onClick.AddListener(OpenSelectedScene);
            }
        }

        private void OnDestroy()
        {
            destroyEvent.Invoke();
        }

        public void CloseMenu()
        {
            // close menu
            DragHandle dragHandle = transform.parent.gameObject.GetComponent<DragHandle>();

            if (!dragHandle.IsOwnedByMe())
            {
                dragHandle.TakeOwnership();
            }

            // The menu must sit under a parent with a DragHandle. Destroying that object removes
            // the whole window, including this menu.
            Destroy(dragHandle.gameObject);
        }

        public void OpenSelectedScene() {
            // Uses whatever entry the list view reports as selected.
            OpenScene(sceneListView.GetSelected());
        }

        public void OpenScene(SceneReference scene) {
            // The scene id is set before the menu closes.
            SceneManager.instance.SetActiveSceneID(scene.id);
            CloseMenu();
        }

    }

}
