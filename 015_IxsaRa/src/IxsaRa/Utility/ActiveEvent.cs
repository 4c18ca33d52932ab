/*
 * Relays the component's enable and disable callbacks to UnityEvents that can be wired in the
 * Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Utility {

    public class ActiveEvent : MonoBehaviour {

        public UnityEvent onEnable = new UnityEvent();
        public UnityEvent onDisable = new UnityEvent();

        private void OnEnable() {
            this.onEnable.Invoke();
        }

        private void OnDisable() {
            this.onDisable.Invoke();
        }

    }

}
