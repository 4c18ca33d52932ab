/*
 * Enumerates the avatar parts, tracking anchors and attachment slots a body part can be tagged
 * with; OTHER is value 0, the enum default.
 */
using UnityEngine;
using UnityEngine.XR.Hands;

namespace IxsaRa.People
{
    public enum AvatarBodyPartType
    {
        OTHER,
        HEAD,
        BODY,
        BASE,
        TRACKINGSPACE_OFFSET,
        RIGHT_CONTROLLER,
        LEFT_CONTROLLER,
        NAME_TAG,
        PLATFORM,
        FULLBODY,
        RIGHT_HAND_SKELETON,
        LEFT_HAND_SKELETON,
        HEADWEAR_SLOT,
        LEFTHAND_SLOT,
        RIGHTHAND_SLOT
    }
}
