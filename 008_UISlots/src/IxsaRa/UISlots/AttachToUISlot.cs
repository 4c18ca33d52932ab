/*
 * Reparents this object into the chosen UISlot once the UISlots singleton reports that it is
 * initialized, checking once per frame until then. On destruction it asks UISlots to refresh
 * visibility and rebuild the layout.
 */
using System.Collections;
using UnityEngine;

namespace IxsaRa.UISlots
{
    [DisallowMultipleComponent]
    public class AttachToUISlot : MonoBehaviour
    {
        [Tooltip("Which slot to attach to.")]
        public UISlot attachSlot;

        [Tooltip("Preserve world space when reparenting.")]
        public bool worldPositionStays = false;

        [Tooltip("If true and this is a RectTransform, resets anchors, offsets, scale, rotation after reparenting.")]
        public bool resetRectTransform = true;

        [Tooltip("Attach on Awake (earlier) or Start (later)?")]
        public bool attachOnAwake = true;   // for LayoutSetup, must be true or there will be a delay

        void Awake()
        {
            // Only one of Awake or Start launches the coroutine, as chosen by attachOnAwake.
            if (attachOnAwake) StartCoroutine(AttachWhenReady());
        }

        void Start()
        {
            if (!attachOnAwake) StartCoroutine(AttachWhenReady());
        }

        void OnDestroy()
        {
            UISlots.Instance.UpdateVisibilityDeferred();
            UISlots.Instance.RebuildLayout();                               // rebuild layout taking into account that this component is removed
        }

        /// <summary>
        /// If UISlots never initializes, this loop keeps polling until the GameObject is
        /// deactivated or destroyed.
        /// </summary>
        IEnumerator AttachWhenReady()
        {
            // Wait until UISlots is initialized
            while (!UISlots.Instance.IsInitialized) { yield return null; }
            UISlots.Instance.Attach(
                transform,
                worldPositionStays,
                resetRectTransform,
                attachSlot
            );
        }
    }
}
