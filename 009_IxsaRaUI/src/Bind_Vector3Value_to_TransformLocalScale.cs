/*
 * Binds the Vector3Value to the target transform's localScale, both for the per-frame read and for
 * writing an edited value.
 */
using IxsaRa.UI;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class Bind_Vector3Value_to_TransformLocalScale : Bind_Vector3Value_to_Transform_Base
    {
        protected override void UpdateVector3Value(Transform target, Vector3 value)
        {
            target.localScale = value;
        }

        protected override Vector3 GetVector3Value(Transform target)
        {
            return target.localScale;
        }

    }
}
