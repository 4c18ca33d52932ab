/*
 * Counts the colliders inside a trigger volume and shares that count over the network. When the
 * count rises above zero, the volume's mesh is shown and intersetionStateEvent fires with true;
 * when it falls back to zero or below, the mesh is hidden and the event fires with false. Trigger
 * enter and exit take ownership and add or subtract one. Each change comes back through
 * ApplyNewIntersectionState, which flips the local state only when the count crosses zero.
 */
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Utility;
using TelneMex;


namespace IxsaRa.Core
{
    public class EventVolume : NetworkLocalTransformObject
    {
        public UnityEvent<bool> intersetionStateEvent = new UnityEvent<bool>();

        private MeshRenderer _renderer;
        /// <summary>
        /// Mirrors whether the volume is currently shown, so a count going from 1 to 2 raises no
        /// second event.
        /// </summary>
        private bool intersectionState; // local state to track enabling state

        public NetworkProperty<int> numberOfIntersectedObjects;


        protected override void Awake()
        {
            base.Awake();

            _renderer = GetComponent<MeshRenderer>();
            // Starts at 0. ApplyNewIntersectionState is the change handler, so the renderer
            // follows the shared count.
            numberOfIntersectedObjects = new NetworkProperty<int>(ApplyNewIntersectionState, 0);
            AddProperty("numberOfIntersectedObjects", numberOfIntersectedObjects);
        }

        private void ApplyNewIntersectionState(int value)
        {
            Debug.Log("++ EventVolume " + name + " newIntersectionState " + value);
            if (value > 0 && (!intersectionState)){
                StartIntersection();
            }
            else if (value <= 0 && intersectionState)
            {
                StopIntersection();
            }
        }
        

        void OnTriggerEnter(Collider other)
        {
            // Colliders whose NetworkObject is owned by another peer are left to that peer.
            // Colliders without a NetworkObject are always counted here.
            if(other.GetComponent<NetworkObject>() && !other.GetComponent<NetworkObject>().IsOwnedByMe()){
                // owner of NetworkVolumeColliders trigger the enter / exit events
                return;
            }

            Debug.Log("++ EventVolume " + name + " collision ENTER " + other?.gameObject);

            // Ownership is taken before every change to the shared count.
            this.TakeOwnership();

            numberOfIntersectedObjects.Set(numberOfIntersectedObjects.Get() + 1);
        }

        void OnTriggerExit(Collider other)
        {
            if (other.GetComponent<NetworkObject>() && !other.GetComponent<NetworkObject>().IsOwnedByMe())
            {
                // owner of NetworkVolumeColliders trigger the enter / exit events
                return;
            }

            this.TakeOwnership();

            // Example: two objects inside give 2. One leaving gives 1 and the mesh stays. The
            // second leaving gives 0, and StopIntersection runs.
            numberOfIntersectedObjects.Set(numberOfIntersectedObjects.Get() - 1);
        }

        void StartIntersection() {
            // Volumes without a MeshRenderer still track their state and raise the event.
            if (_renderer)
            {
                _renderer.enabled = true;
            }
            intersectionState = true;
            intersetionStateEvent.Invoke(true); // call interactable
        }

        void StopIntersection() {
            if (_renderer)
            {
                _renderer.enabled = false;
            }
            intersectionState = false;
            intersetionStateEvent.Invoke(false); // call interactable
        }


    }
}
