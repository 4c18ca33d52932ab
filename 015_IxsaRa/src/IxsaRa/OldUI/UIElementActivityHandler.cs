/*
 * Turns pointer events on a UI element into UnityEvents and tells ApplicationManager when a
 * pointer starts or stops being over the element. Entering sets a flag that makes the next move
 * event be dropped. Disabling the component reports a stop just as the pointer leaving does.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

using IxsaRa.Core;

namespace IxsaRa.OldUI
{
	public class UIElementActivityHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerMoveHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public UnityEvent<bool> onPressed = new UnityEvent<bool>();
		public UnityEvent<Vector2> onPointerMove = new UnityEvent<Vector2>();
		public UnityEvent onPointerEnter = new UnityEvent();
		public UnityEvent onPointerExit = new UnityEvent();

		bool actionStarted = false;

		void OnDisable()
		{
			// Reports a stop even when no pointer is over the element.
			ApplicationManager.instance.PointerOnUIElementStop(this.gameObject);
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			onPressed.Invoke(true);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			onPressed.Invoke(false);
		}

		public void OnPointerMove(PointerEventData eventData)
		{
			// do not pass the first pointer move event
			if (actionStarted)
			{
				// The flag set on enter is cleared here, so only one move after each enter is
				// dropped and later moves pass their delta on.
				actionStarted = false;

				return;
			}

			onPointerMove.Invoke(eventData.delta);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			onPointerEnter.Invoke();

			actionStarted = true;

			ApplicationManager.instance.PointerOnUIElementStart(this.gameObject);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			onPointerExit.Invoke();

			ApplicationManager.instance.PointerOnUIElementStop(this.gameObject);
		}
	}
}
