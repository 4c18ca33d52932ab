/*
 * Networks a TMP input field's size, interactable flag, visual state, text and point size through
 * registered properties, and ties editing to the element's lock. Hovering takes ownership and
 * highlights the field; selecting it while owned tries to lock it and marks it SELECTED. While
 * this side holds the lock, every typed change and the final edit go through the text property.
 * Ending the edit restores NORMAL and releases the lock. The item state picks the background color
 * from the menu style.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

using TelneMex;

namespace IxsaRa.OldUI
{
	public class NetworkInputField: NetworkUIElement, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler
	{
		TMP_InputField inputField;
		RectTransform rectTransform;
		Image image;

		NetworkUIElement.ItemState internalItemState = NetworkUIElement.ItemState.NORMAL;

		NetworkProperty<Vector2> dimensions;
		NetworkProperty<bool> interactableFlag;
		NetworkProperty<int> itemState;
		NetworkProperty<string> text;
		NetworkProperty<float> fontSize;

		protected override void Awake()
		{
			inputField = GetComponent<TMP_InputField>();
			rectTransform = GetComponent<RectTransform>();
			image = GetComponent<Image>();

			// Unlike the other properties, interactable gets no starting value here.
			dimensions = new NetworkProperty<Vector2>((Vector2 vec) => { ApplyDimensions(vec); }, new Vector2(rectTransform.rect.width, rectTransform.rect.height));
			interactableFlag = new NetworkProperty<bool>((bool flag) => { ApplyInteractable(flag); });
			itemState = new NetworkProperty<int>((int value) => { ApplyItemState(value); });
			text = new NetworkProperty<string>((string text) => { ApplyText(text); }, inputField.text);
			fontSize = new NetworkProperty<float>((float fontSize) => { ApplyFontSize(fontSize); }, inputField.pointSize);

			AddProperty(nameof(dimensions), dimensions);
			AddProperty(nameof(interactableFlag), interactableFlag);
			AddProperty(nameof(itemState), itemState);
			AddProperty(nameof(text), text);
			AddProperty(nameof(fontSize), fontSize);

			base.Awake();

			// These four listeners drive the lock cycle: select locks, value changes and end edit
			// send text, and deselect and end edit leave SELECTED.
			inputField.onSelect.AddListener(OnSelectEvent);
			inputField.onDeselect.AddListener(OnDeselectEvent);
			inputField.onValueChanged.AddListener(OnValueChangedEvent);
			inputField.onEndEdit.AddListener(OnEndEditEvent);
		}

		protected override void ApplyMenuStyle(MenuStyle style)
		{
			menuStyle = style;

			ApplyColor(menuStyle.itemNormalColor);
		}

		public void SetDimensions(Vector2 vec)
		{
			dimensions.Set(vec);
		}

		void ApplyDimensions(Vector2 vec)
		{
			// sizeDelta equals the size only when the anchors meet at a point; with stretched
			// anchors it is an offset from the anchor span.
			rectTransform.sizeDelta = vec;
		}

		public void SetInteractable(bool flag)
		{
			interactableFlag.Set(flag);
		}

		/// <summary>
		/// Changing interactability resets the visual state to NORMAL or DISABLED through the item
		/// state property.
		/// </summary>
		void ApplyInteractable(bool flag)
		{
			inputField.interactable = flag;

			SetItemState(flag ? ItemState.NORMAL : ItemState.DISABLED);
		}

		public bool GetInteractable()
		{
			return inputField.interactable;
		}

		public void SetText(string text)
		{
			this.text.Set(text);
		}

		void ApplyText(string text)
		{
			inputField.text = text;
		}

		public void SetFontSize(float value)
		{
			fontSize.Set(value);
		}

		void ApplyFontSize(float value)
		{
			inputField.pointSize = value;
		}

		void ApplyColor(Color color)
		{
			image.color = color;
		}

		/// <summary>
		/// Private here, unlike the button's, so only this class changes the state.
		/// </summary>
		void SetItemState(ItemState itemState)
		{
			this.itemState.Set((int) itemState);
		}

		/// <summary>
		/// Cast back to ItemState; values outside the five states leave the color unchanged.
		/// </summary>
		void ApplyItemState(int value)
		{
			internalItemState = (ItemState)value;

			if (internalItemState == ItemState.DISABLED) ApplyColor(menuStyle.itemDisabledColor);
			else if (internalItemState == ItemState.NORMAL) ApplyColor(menuStyle.itemNormalColor);
			else if (internalItemState == ItemState.HIGHLIGHTED) ApplyColor(menuStyle.itemHighlightedColor);
			else if (internalItemState == ItemState.PRESSED) ApplyColor(menuStyle.itemPressedColor);
			else if (internalItemState == ItemState.SELECTED) ApplyColor(menuStyle.itemSelectedColor);
		}

		NetworkUIElement.ItemState GetItemState()
		{
			return internalItemState;
		}

		///////////////////////////
		///   Ownership 		///
		/////////////////////////

		public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
		{
			// Hovering highlights only after ownership is taken and never replaces SELECTED while
			// the field is being edited.
			if (TakeOwnership())
			{
				if (GetItemState() != ItemState.SELECTED)
					SetItemState(ItemState.HIGHLIGHTED);
			}
		}

		public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
		{
			// Leaving resets only HIGHLIGHTED, and only while the field is owned and unlocked, so
			// a field locked for editing stays SELECTED.
			if (IsOwnedByMe() && !IsLockedByMe() && !IsLockedByOther())
			{
				if (GetItemState() == ItemState.HIGHLIGHTED)
					SetItemState(ItemState.NORMAL);
			}
		}

		/// <summary>
		/// Press and release do nothing; the state changes on select and deselect instead.
		/// </summary>
		public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
		{
		}

		public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
		{
		}

		///////////////////////////
		///   Input Field 	///
		/////////////////////////

		void OnSelectEvent(string value)
		{
			Debug.Log("OnSelectEvent: " + value);

			if (IsOwnedByMe())
			{
				// Lock is called with null and its result is checked afterwards through
				// IsLockedByMe; only then does the field show SELECTED.
				Lock(null);
				
				if (IsLockedByMe())
					SetItemState(ItemState.SELECTED);
			}
		}

		void OnDeselectEvent(string value)
		{
			Debug.Log("OnDeselectEvent: " + value);

			// Deselecting drops SELECTED to NORMAL but keeps the lock; OnEndEditEvent releases it.
			if (IsLockedByMe())
			{
				if (GetItemState() == ItemState.SELECTED)
					SetItemState(ItemState.NORMAL);
			}
		}

		void OnValueChangedEvent(string value)
		{
			// Each keystroke is sent while the lock is held; edits made without the lock change
			// only the local field.
			if (IsLockedByMe())
				SetText(value);
		}

		void OnEndEditEvent(string value)
		{
			if (IsLockedByMe())
			{
				// The final text is set before Unlock, so the value goes out while the lock is
				// still held.
				SetText(value);

				if (GetItemState() == ItemState.SELECTED)
					SetItemState(ItemState.NORMAL);

				Unlock();
			}
		}
	}
}
