/*
 * Makes a lever draggable by ray: on Start it takes the lever object from LeverBehavior, adds a
 * networked drag handle and a ray interactable to it, limits rotation to the lever's range on its
 * axis, and tints it. When ObjectDraggingManager or CameraRaycastObjectRegistration is missing,
 * the drag setup is skipped but the tint still applies.
 */
using System;
using UnityEngine;
using IxsaRa.Core;

namespace IxsaRa.Behavior {
    public class LeverDragInteraction : MonoBehaviour {

        [SerializeField] private LeverBehavior leverScript;
        [SerializeField] private Color interactableColor;

        private void Awake() {

            // Falls back to a LeverBehavior on the same object when none was assigned.
            if (this.leverScript == null) {
                this.leverScript = GetComponent<LeverBehavior>();
            }

        } // Awake


        private void Start() {

            GenerateDragHandle();
            ChangeLeverColor();

        }  // Start


        private void GenerateDragHandle() {

            if (ObjectDraggingManager.instance == null) {
                return;
            }

            if (CameraRaycastObjectRegistration.instance == null) {
                return;
            }


            // determine lever object
            GameObject leverObject = this.leverScript.GetLeverObj();
            // The network name below is built from this renamed object, so it depends on this
            // transform's name.
            leverObject.name = this.transform.name + "_leverObj";


            // determine lever axis and constraint type
            Vector3 leverAxis = this.leverScript.GetLeverAxis();

            // Ordering the limits keeps the range valid whichever way round they are set; e.g. min
            // 30 and max -45 give (-45, 30).
            float lower = Mathf.Min(this.leverScript.GetMinAngle(), this.leverScript.GetMaxAngle());
            float upper = Mathf.Max(this.leverScript.GetMinAngle(), this.leverScript.GetMaxAngle());


            // attach drag handle
            DragHandle dh = ObjectDraggingManager.instance.AddDragHandle(
                go: leverObject,
                networkName: leverObject.name + "_NTLO",
                registrationMode: TelneMex.NetworkRegistrationMode.AUTOMATIC,
                persistenceLevel: TelneMex.PersistenceLevel.NonTransientLost
            );

            // All three rotation ranges start at zero; only the axis matched below gets the
            // lever's range.
            IxsaRaRayInteractable ixsaraRayInteractable = ObjectDraggingManager.instance.AddIxsaRaRayInteractable(
                go: leverObject,
                constRX: Vector2.zero,
                constRY: Vector2.zero,
                constRZ: Vector2.zero,
                useObjectOriginAsRotationCenter: true
            );
            // Drag start and stop are forwarded to the drag handle.
            ixsaraRayInteractable.draggingStartStopEvent.AddListener(dh.OnDraggingStartStopEvent);


            // set restriction
            if (Mathf.Abs(leverAxis.x) >= 0.999f) {
                
                // An axis counts as aligned when its component is at least 0.999 in size; a
                // diagonal axis matches none and keeps all three ranges zero.
                ixsaraRayInteractable.constRX = new Vector2(lower, upper);
                ixsaraRayInteractable.constRY = Vector2.zero;
                ixsaraRayInteractable.constRZ = Vector2.zero;

            } else if (Mathf.Abs(leverAxis.y) >= 0.999f) {

                ixsaraRayInteractable.constRX = Vector2.zero;
                ixsaraRayInteractable.constRY = new Vector2(lower, upper);
                ixsaraRayInteractable.constRZ = Vector2.zero;

            } else if (Mathf.Abs(leverAxis.z) >= 0.999f) {

                ixsaraRayInteractable.constRX = Vector2.zero;
                ixsaraRayInteractable.constRY = Vector2.zero;
                ixsaraRayInteractable.constRZ = new Vector2(lower, upper);

            }


            // make Object draggable
            ObjectDraggingManager.instance.AddDragTrigger(leverObject, ixsaraRayInteractable, true);

        } // GenerateDragHandle


        /// <summary>
        /// Changes the color of the lever for proper interaction indication
        /// </summary>
        private void ChangeLeverColor() {
            GameObject leverobj = leverScript.GetLeverObj();
            // Only the first Renderer found under the lever object, itself included, is tinted.
            leverobj.GetComponentsInChildren<Renderer>()[0].material.color = this.interactableColor;
        }

    }

}
