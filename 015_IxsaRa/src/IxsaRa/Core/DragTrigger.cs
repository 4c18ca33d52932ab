using UnityEngine;

namespace IxsaRa.Core {
    /// <summary>
    /// Holds the ray interactable reference for dragging; it has no behaviour of its own.
    /// </summary>
    public class DragTrigger : MonoBehaviour {
        public IxsaRaInteractable rayInteractable;        

        // Start is called before the first frame update
        void Start() {
        }
    }
}
