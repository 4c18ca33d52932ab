/*
 * Turns a UI button click into a save request. On Awake it finds the nearest ObjectDataTarget
 * among the parents and hooks Save to the button. Save then raises NetworkObject.saveObjectEvent
 * with that target.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;

namespace IxsaRa.SceneObjects.Editing
{

    [RequireComponent(typeof(Button))]
    public class EditorSaveButton : MonoBehaviour 
    {

        protected ObjectDataTarget editor;

        Button button;

        protected virtual void Awake()
        {
            editor = GetComponentInParent<ObjectDataTarget>();
            if (editor == null)
            {
                Debug.LogError("EditorSaveButton needs an ObjectDataTarget component on some parent");
                // Returning here leaves button null, so clicks do nothing and OnDestroy skips
                // removal.
                return;
            }

            button = GetComponent<Button>();
            button.onClick.AddListener(Save);   
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(Save);   
            }
        }

        void Save()
        {
            Debug.Log("SAVE"); 
            // The as cast yields null when the target is not a NetworkObject.
            NetworkObject.saveObjectEvent.Invoke(editor.GetTarget() as NetworkObject); 
            
        }

    }

}
