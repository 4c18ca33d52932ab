/*
 * Binds the Vector3Value to the target's localRotation, expressed as Euler angles in degrees.
 */
using IxsaRa.UI;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class TransformEditor_Rotation : Bind_Vector3Value_to_Transform_Base
    {
        protected override void UpdateVector3Value(Transform target, Vector3 value)
        {
            target.localRotation = Quaternion.Euler(value);
        }

        protected override Vector3 GetVector3Value(Transform target)
        {
            // eulerAngles comes back in the range 0 to 360, so an entered y of -90 is read back as
            // 270.
            return target.localRotation.eulerAngles;
        }
    }

}
