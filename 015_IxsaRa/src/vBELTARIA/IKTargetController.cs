/*
 * Moves a networked IK target from input calls. The Move methods add to movementVector during the
 * frame. LateUpdate applies the sum once, scaled by targetSpeed and deltaTime, after taking
 * ownership of the target, then fires ikPosHasChangedEvent and clears the sum. Forward/back and
 * left/right follow the horizontal heading of a reference object chosen at Start, and up/down
 * follows this object's up axis.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace vBELTARIA
{
    public class IKTargetController : MonoBehaviour
    {
        [SerializeField]
        float targetSpeed = 3;
        [SerializeField]
        GameObject ikTarget;
        [SerializeField]
        List<GameObject> relativeMovementList;
        GameObject relativeMovementTarget;

        public UnityEvent ikPosHasChangedEvent = new UnityEvent();

        void Start()
        {
            // With an empty list, the first object tagged MainCamera that has a Camera is used.
            // Otherwise the first active list entry is used, and if no entry is active, no
            // reference is chosen.
            if (relativeMovementList.Count == 0)
            {
                GameObject[] gameObjects = GameObject.FindGameObjectsWithTag("MainCamera");
                foreach (GameObject go in gameObjects)
                {
                    if (go.GetComponent<Camera>() != null)
                    {
                        relativeMovementTarget = go;
                        break;
                    }
                }
            }
            foreach (GameObject go in relativeMovementList)
            {
                if (go.activeInHierarchy)
                {
                    relativeMovementTarget = go;
                    break;
                }
            }
        }

        Vector3 movementVector;

        void Update()
        {
        }

        private void LateUpdate()
        {
            // A zero deltaTime also skips the move.
            if (movementVector * targetSpeed * Time.deltaTime != Vector3.zero)
            {
                if (!ikTarget.GetComponent<TelneMex.NetworkObject>().TakeOwnership())
                {
                    // movementVector is not cleared here, so input keeps adding up and is applied
                    // once ownership succeeds.
                    return;
                }

                ikTarget.transform.position += movementVector * targetSpeed * Time.deltaTime;
                ikPosHasChangedEvent.Invoke();
                movementVector = Vector3.zero;
            }
        }

        public void MoveForwardsBackwards(float input)
        {
            if (relativeMovementTarget.GetComponent<Transform>() == null)
            {
                return;
            }
            Vector3 forward = relativeMovementTarget.GetComponent<Transform>().forward;
            // The vertical part is removed and the rest renormalized, so a tilted camera does not
            // change horizontal speed; a camera looking straight down yields no movement.
            Vector3 movement = new Vector3(forward.x, 0, forward.z).normalized;
            movementVector += movement * input;
        }

        public void MoveLeftRight(float input)
        {
            if (relativeMovementTarget.GetComponent<Transform>() == null)
            {
                return;
            }
            Vector3 right = relativeMovementTarget.GetComponent<Transform>().right;
            Vector3 movement = new Vector3(right.x, 0, right.z).normalized;
            movementVector += movement * input;
        }

        public void MoveUpDown(float input)
        {
            Vector3 up = this.transform.up;
            // Not flattened, unlike the other two axes: it moves along this object's full up
            // vector.
            movementVector += up * input;
        }
    }
}
