/*
 * Moves a named Fixture under this object and places it at fixed local offsets. If a GenericArmIK
 * sits on this object or a parent, the move waits for its IKSetupDoneEvent; otherwise it is
 * requested in Awake.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Behavior
{
    /// <summary>
    /// Move the specified Fixture under this obj
    /// needs a reference event
    /// </summary>
    public class ObjHierarchyMove : MonoBehaviour
    {
        private UnityEvent initEvent;
        [SerializeField] private string targetFixture;
        [SerializeField] private bool worldPositionStays = true;
        [SerializeField] private Vector3 posOffset;
        [SerializeField] private Vector3 rotOffset;

        void Awake()
        {
            if (initEvent == null && GetComponentInParent<GenericArmIK>() != null)
            {
                initEvent = GetComponentInParent<GenericArmIK>().IKSetupDoneEvent;
            }

            if(initEvent != null)
            {
                Debug.Log("Add listener to init move");
                initEvent.AddListener(InitMove);
            }
            else
            {
                InitMove();
            }
        }

        private void InitMove()
        {
            if (string.IsNullOrWhiteSpace(targetFixture))
            {
                return;
            }
            Debug.Log("Init move for " +  targetFixture);
            // Fixture.Reference receives the name and MoveObjInHirachy as the callback that
            // performs the move.
            Fixture.Reference(targetFixture, MoveObjInHirachy);
        }

        public void SetTargetFixture(string fixtureName)
        {
            targetFixture = fixtureName;
            // Requests the move at once, without waiting for the IK setup event.
            InitMove();
        }

        public void SetWorldPositionStays(bool stays)
        {
            worldPositionStays = stays;
        }

        private void MoveObjInHirachy(TelneMex.IFixture fixture)
        {
            Debug.Log("Move obj " + fixture.transform.name + " to " + transform.name);
            // Position and rotation are overwritten just after, so worldPositionStays in effect
            // only decides the resulting local scale.
            fixture.gameObject.transform.SetParent(transform, worldPositionStays);
            // The moved fixture is placed at the offsets relative to this object.
            fixture.gameObject.transform.localPosition = posOffset;
            fixture.gameObject.transform.localEulerAngles = rotOffset;
        }
    }
}
