/*
 * Destroys a target GameObject when a button is clicked. If the references are left empty, it uses
 * the Button on this object and destroys this object itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UISlots
{
    public class DestroyOnClick : MonoBehaviour
    {
        [Header("Optional References")]
        [Tooltip("The button to listen to. If left empty, it will try to find one on this GameObject.")]
        public Button targetButton;
        [Tooltip("The object to destroy. If left empty, this GameObject will be destroyed.")]
        public GameObject targetObject;

        /// <summary>
        /// The fallbacks are resolved before subscribing, so a missing Button only logs a warning
        /// and no click handler is attached.
        /// </summary>
        void Awake()
        {
            // Auto-find button if not assigned
            if (targetButton == null)
                targetButton = GetComponent<Button>();

            // Default to destroying this GameObject
            if (targetObject == null)
                targetObject = gameObject;

            // Subscribe to button click
            if (targetButton != null)
                targetButton.onClick.AddListener(OnButtonClick);
            else
                Debug.LogWarning($"DestroyOnClick on {name} has no Button reference.");
        }

        void OnDestroy()
        {
            if (targetButton != null)
                targetButton.onClick.RemoveListener(OnButtonClick);
        }

        void OnButtonClick()
        {
            // Checks again at click time, because other code may already have destroyed the
            // target.
            if (targetObject != null)
            {
                Destroy(targetObject);
            }
        }
    }
}
