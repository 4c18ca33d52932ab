/*
 * Shares a ScrollRect's normalized position through the network property "scrollPosition". The
 * owner publishes positions from scroll events, rounded to four decimals, while the property
 * callback moves the view only on non-owners. Dragging or using the scroll wheel takes ownership.
 * Ownership changes switch the movement type, Elastic for the owner and Unrestricted otherwise,
 * and a lock held by another participant disables both scroll axes. On enable, the owner publishes
 * its current position and others apply the stored one.
 */
using TelneMex;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class UIScrollView : NetworkUIElement, IBeginDragHandler, IScrollHandler
    {
        public bool horizontalScrolling;
        public bool verticalScrolling;
        protected ScrollRect scrollRect;
        public NetworkProperty<Vector2> scrollPosition;
        

        protected override void Awake()
        {
            // The ownership listener is attached before base.Awake, while the lock listener is
            // attached after it.
            ownershipChange.AddListener(OnOwnershipChange);
            scrollRect = gameObject.GetComponentInChildren<ScrollRect>();
            scrollRect.onValueChanged.AddListener(OnScrollValueChanged);
            // The inspector flags are copied here and are also the values restored when a lock
            // ends.
            scrollRect.horizontal = horizontalScrolling;
            scrollRect.vertical = verticalScrolling;
            scrollPosition = new NetworkProperty<Vector2>(ApplyScrollPositionIfNotOwned, Vector2.zero);
            AddProperty("scrollPosition", scrollPosition);
            base.Awake();

            lockChange.AddListener(AddLockRule);
        }


        protected override void OnEnable()
        {
            base.OnEnable();
            // UpdatePositionWhenReady is handed to WhenReady rather than called directly.
            WhenReady(UpdatePositionWhenReady);
        }

        private void UpdatePositionWhenReady()
        {
            // The owner pushes its live position, and a non-owner pulls the shared one.
            if (IsOwnedByMe())
                scrollPosition.Set(scrollRect.normalizedPosition);
            else
                ApplyScrollPosition(scrollPosition.Get());
        }

        
        private void AddLockRule()
        {
            if (IsLockedByOther())
            {
                scrollRect.horizontal = scrollRect.vertical = false;
            }
            else
            {
                scrollRect.horizontal = horizontalScrolling;
                scrollRect.vertical = verticalScrolling;
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsOwnedByMe())
                TakeOwnership();
           
        }

        private void OnOwnershipChange()
        {
            if (IsOwnedByMe())
            {
                scrollRect.movementType = ScrollRect.MovementType.Elastic;
            }
            else
            {
                // Unrestricted stops the ScrollRect from pulling content back inside its bounds,
                // so positions applied from the property stay as set.
                scrollRect.movementType = ScrollRect.MovementType.Unrestricted;
            }
        }

        protected virtual void ApplyScrollPositionIfNotOwned(Vector2 value)
        {
            // The owner ignores incoming values, so its own scrolling is not overwritten.
            if(!IsOwnedByMe())
                ApplyScrollPosition(value);
        }

        protected void ApplyScrollPosition(Vector2 value)
        {
            RectTransform t = scrollRect.GetComponent<RectTransform>();
            var content = scrollRect.content;
            if (scrollRect.content == null)
            {
                Debug.LogWarning("ScrollRect content not assigned (yet) " + scrollRect + " to set position " + value);
                return;
            }

            scrollRect.normalizedPosition = value;
        }

        public void OnScroll(PointerEventData eventData)
        {
            TakeOwnership();
        }

        public void OnScrollValueChanged(Vector2 vec)
        {
            if (IsOwnedByMe())
            {
                // Rounding to four decimals, for example 0.123456 to 0.1235, keeps tiny
                // differences from counting as changes in SetIfChanged.
                Vector2 newValues = new Vector2(
                    (float)Math.Round(vec.x, 4),
                    (float)Math.Round(vec.y, 4)
                );
                // When content and viewport widths differ by less than 0.0001 there is nothing to
                // scroll horizontally, so x is sent as 0. The same rule applies to height and y.
                if (Mathf.Abs(scrollRect.content.rect.width - scrollRect.viewport.rect.width) < 0.0001)
                {
                    newValues.x = 0;
                }
                if (Mathf.Abs(scrollRect.content.rect.height - scrollRect.viewport.rect.height) < 0.0001)
                {
                    newValues.y = 0;
                }
                scrollPosition.SetIfChanged(newValues);
            }
        }

        public void SetScrollPosition(Vector2 newScrollPosition)
        {
            // The owner applies the position itself, because the property callback skips the
            // owning side.
            scrollPosition.SetIfChanged(newScrollPosition);
            if(IsOwnedByMe())
                ApplyScrollPosition(newScrollPosition);
        }

        public Vector2 GetScrollPositon()
        {
            // Returns the shared value, which on the owner holds only the last rounded position.
            return scrollPosition.Get();
        }
    }
}
