/*
 * A button-based list entry that holds one value of type T and shows its ToString text.
 * AddListeners wires its click events to the list view's handlers: selection reports the entry and
 * its sibling index to the select listener, and two clicks closer together than
 * doubleClickThreshold report activation.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class UITextListEntry<T> : StyledSelectableButton, IUIListEntry<T>
    {
        private T data;
        private float lastClickTime = 0f;
        private float doubleClickThreshold = 0.3f; // seconds

        public void SetData(T _data)
        {
            data = _data;

            // A null value leaves the previous text in place.
            if (textComponent != null && data != null)
            {
                textComponent.text = data.ToString();
            }
        }

        public void Init()
        {
            
        }

        public T GetData()
        {
            return data;
        }

        public override void Select()
        {
            selected = true;
        }

        public void Deselect()
        {
            selected = false;
        }

        public void Destroy()
        {
            GameObject.DestroyImmediate(gameObject);
        }

        public void AddListeners(Action<IUIListEntry<T>, int> selectListener, Action<IUIListEntry<T>, int> activateListener, Action<IUIListEntry<T>, int> valueChangedListener)
        {
            onClick.AddListener(() =>
            {
                // Example: clicks at 1.00 s and 1.25 s are 0.25 s apart, under 0.3, so the second
                // click activates and resets lastClickTime to 0, and a third click starts a new
                // pair. A gap of 0.4 s only records the time.
                if (Time.time - lastClickTime < doubleClickThreshold) {
                    lastClickTime = 0f;
                    activateListener(this, gameObject.transform.GetSiblingIndex());
                } else {
                    lastClickTime = Time.time;
                }
            });

            onSelected.AddListener(() =>
            {
                selectListener(this, gameObject.transform.GetSiblingIndex());
            });
        }
    }
}
