/*
 * On the client that owns the arm, passes task targets entering this trigger to TaskManager for
 * collection, but only those whose centre lies at negative local y relative to this object.
 */
using UnityEngine;

namespace vBELTARIA
{
    public class SuctionCollider : MonoBehaviour
    {
        void OnTriggerEnter(Collider other)
        {
            if (!ArmController.instance.IsOwnedByMe())
            {
                return;
            }
            if (other.GetComponent<TaskTargetObj>() != null)
            {
                // Targets at or above this object's local origin are ignored.
                if (this.transform.InverseTransformPoint(other.transform.position).y >= 0)
                {
                    return;
                }
                TaskManager.instance.TryTargetCollect(other.gameObject);
            }
        }
    }
}
