/*
 * Shows a string that is shared over the network as the "text" property and mirrored into a
 * TMP_Text on this object or a child. SetText takes ownership and sets the property. The
 * property's callback shows the first new value at once, then for 0.1 seconds keeps only the
 * latest incoming value in pendingText and shows it when the wait ends. pendingText also holds
 * text set before Awake, which Awake replays, and OnDisable shows any value still waiting.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;
using System.Collections;

namespace IxsaRa.UI
{
    public class UIText : NetworkHierarchyObject
    {
        protected TMP_Text textComponent;
        protected NetworkProperty<string> text;
        public bool preventTextSpamming;
        public UnityEvent<string>textChanged=new UnityEvent<string>();
        private IEnumerator waitCoroutine;
        private bool initializedFlag;
        private string pendingText;
        private bool textUpdateBlocked;

        protected override void Awake()
        {
            // A textComponent assigned beforehand is kept; otherwise the first TMP_Text on this
            // object or its children is used.
            if (textComponent == null)
            {
                textComponent = gameObject.GetComponentInChildren<TMP_Text>();
            }

            if (textComponent)
            {
                // The property starts with whatever text the component already shows.
                AddProperty("text", text=new NetworkProperty<string>(ApplyTextThrottled, textComponent.text));                                
            }
            else
            {
                // Without a TMP_Text the property still exists, but its changes are not shown
                // anywhere.
                AddProperty("text", text=new NetworkProperty<string>((string _text) => {}, ""));
            }
            // From here on SetText writes to the property instead of queueing.
            initializedFlag = true;
            base.Awake();
            if(pendingText!=null)
            {
                string queuedText=pendingText;
                pendingText=null;
                SetText(queuedText);
            }
        }
        protected override void OnDisable()
        {
            if(pendingText!=null)
            {
                // The wait is stopped next, so a value still waiting is shown now instead of being
                // lost.
                ApplyText(pendingText);
                pendingText=null;
            }
            StopWaitCoroutine();
            base.OnDisable();
        }

        public void SetText(string text)
        {
            if(!initializedFlag)
            {
                pendingText=text;
                return;
            }
            // When ownership cannot be taken the new text is dropped.
            if (TakeOwnership())
            {                
                this.text.SetIfChanged(text);
            }
        }

        /// <summary>
        /// Example: "a" at 0 s is shown at once and starts the block; "b" at 0.03 s and "c" at 0.06
        /// s overwrite pendingText, so "c" is shown at 0.1 s and "b" never is.
        /// </summary>
        private void ApplyTextThrottled(string text)
        {
            if (!textUpdateBlocked)
            {
                ApplyText(text);
                // Stopping before starting keeps a single timer running.
                StopWaitCoroutine();
                StartWaitCoroutine();
            }
            else
            {
                pendingText = text;
            }
        }

        private void ApplyText(string text)
        {
            textComponent.text=text;
            textChanged.Invoke(text);
        }

        public string GetText()
        {
            return text.Get();
        }

        public void StopWaitCoroutine()
        {
            if (waitCoroutine != null)
            {
                StopCoroutine(waitCoroutine);
                textUpdateBlocked = false;
            }
        }
        private void StartWaitCoroutine()
        {
            // Coroutines cannot start on an inactive object, so no block is set and the next value
            // is shown at once.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            textUpdateBlocked = true;
            waitCoroutine = WaitCoroutine();
            StartCoroutine(waitCoroutine);
        }
        private IEnumerator WaitCoroutine(float duration = 0.1f)
        {
            yield return new WaitForSeconds(duration);
            if (pendingText != null)
            {
                ApplyText(pendingText);
                pendingText = null;
            }
            textUpdateBlocked = false;
        }
    }
}
