using UnityEngine;

namespace IxsaRa.People
{
    /// <summary>
    /// Example that performs torso estimation and applies it to a GameObject. 
    /// The torso estimation can be adjusted tot he application so that it looks more realistic. 
    /// Normaly, when you look down, your head also turns down, but the torso doesn't turn down that much.
    /// In this example the torso stays vertical and only follows the head's left/right rotation; 
    /// the further the head looks down, the further the torso is moved back behind the head.
    /// </summary>
    public class VerticalTorsoEstimation : MonoBehaviour
    {
        /// <summary>
        /// The head transform which is used to align the body to. If nothing is specified, transform of parent GameObject will be used.
        /// </summary>
        [Tooltip("The head transform which is used to align the body to. If nothing is specified, transform of parent GameObject will be used.")]
        public Transform headTransform;
        public Transform offsetTransform;

        private void Awake()
        {
            if (headTransform == null)
            {
                headTransform = this.transform.parent;
            }
            if (offsetTransform == null)
            {
                var nc = GetComponentInParent<TelneMex.NetworkConnection>();
                if (nc != null)
                {
                    offsetTransform = nc.gameObject.transform;
                }
            }
        }

        /// <summary>
        /// Runs in LateUpdate so the head pose for this frame is already set.
        /// </summary>
        private void LateUpdate()
        { 
            // compute alignment with head
            float angleDeg = Vector3.SignedAngle(headTransform.forward, Vector3.down, headTransform.right);

            // define body orientation. If the head does not look far down the body is aligned to the head in terms
            // of left/right rotatation. Otherwise the head's right direction is used.    
            Vector3 forward = headTransform.forward;
            // Flattening to the horizontal plane keeps the torso upright.
            forward.y = 0;
            // angleDeg is 90 for a level head and 0 when looking straight down. Below 15 degrees
            // the flattened forward is nearly zero, so the head's right axis, turned by -90
            // degrees, gives the facing instead.
            if (angleDeg > 15)
            {
                transform.rotation = Quaternion.LookRotation(forward);
            }
            else
            {
                Vector3 right = headTransform.right;
                right.y = 0;
                transform.rotation = Quaternion.LookRotation(right) * Quaternion.Euler(0f, -90f, 0f);
            }

            // define how much the alignment with the head is used
            var headAlignment = 1 - (angleDeg / 90.0f);
            // Looking up gives more than 90 degrees, so the value is clamped to 0.
            headAlignment = Mathf.Clamp(headAlignment, 0.0f, 1.0f);
            // move body if head moves forward/back
            forward = transform.forward;
            // The torso is pushed back by up to 0.22 head-scale units. For example, at 45 degrees
            // the alignment is 0.5, which gives 0.11 units behind the head.
            transform.position = headTransform.transform.position - forward * headAlignment * 0.22f * headTransform.transform.lossyScale.x;
        }
    }
}
