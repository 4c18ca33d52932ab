/*
 * Mirrors a button's size, interactable flag, visual state, label, font size and sprite through
 * networked properties. Each property is created with a callback to the matching Apply method and
 * registered with AddProperty before base.Awake runs. The public setters hand values to those
 * properties, and the Apply methods write to the RectTransform, Button, TMP text and Image.
 * Pointer handlers try to take ownership and move the item state between NORMAL, HIGHLIGHTED and
 * PRESSED, and the item state picks the background color from the menu style. Menu style, font and
 * font color are set directly on the components, not through a property.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.XR.Hands;

using TMPro;

using TelneMex;

using IxsaRa.Core;

namespace IxsaRa.OldUI
{
	public class NetworkButton : NetworkUIElement, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
	{
		/// <summary>
		/// Resources path given to the image property as its starting value in Awake.
		/// </summary>
		public string initalImagePath;

		RectTransform rectTransform;
		TMP_Text textComponent;
		Button button;
		Image image;

		/// <summary>
		/// Last state applied by ApplyItemState; the pointer handlers read it through GetItemState
		/// to decide which transition to make.
		/// </summary>
		NetworkUIElement.ItemState internalItemState = NetworkUIElement.ItemState.NORMAL;

		NetworkProperty<Vector2> dimensions;
		NetworkProperty<bool> interactableFlag;
		NetworkProperty<int> itemState;
		NetworkProperty<string> text;
		NetworkProperty<float> fontSize;
		NetworkProperty<string> imageAssetPath;

		protected override void Awake()
		{
			rectTransform = GetComponent<RectTransform>();
			textComponent = GetComponentInChildren<TMP_Text>();
			button = GetComponent<Button>();
			image = GetComponent<Image>();

			// Built-in Selectable transitions are turned off so that only ApplyItemState changes
			// the Image color; otherwise both would alter the button's look.
			button.transition = Selectable.Transition.None;

			// Starting values are read from the components as authored in the scene, so size, text
			// and font size begin unchanged; the item state property gets no starting value.
			dimensions = new NetworkProperty<Vector2>((Vector2 vec) => { ApplyDimensions(vec); }, new Vector2(rectTransform.rect.width, rectTransform.rect.height));
			interactableFlag = new NetworkProperty<bool>((bool flag) => { ApplyInteractable(flag); }, GetInteractable());
			itemState = new NetworkProperty<int>((int value) => { ApplyItemState(value); });
			text = new NetworkProperty<string>((string text) => { ApplyText(text); }, GetText());
			fontSize = new NetworkProperty<float>((float fontSize) => { ApplyFontSize(fontSize); }, GetFontSize());
			imageAssetPath = new NetworkProperty<string>((string path) => { ApplyImage(path); }, initalImagePath);

			// Properties are registered under their field names through nameof, so renaming a
			// field changes the key it is registered under.
			AddProperty(nameof(dimensions), dimensions);
			AddProperty(nameof(interactableFlag), interactableFlag);
			AddProperty(nameof(itemState), itemState);
			AddProperty(nameof(text), text);
			AddProperty(nameof(fontSize), fontSize);
			AddProperty(nameof(imageAssetPath), imageAssetPath);

			// base.Awake runs last, after every property has been registered.
			base.Awake();
		}

		/// <summary>
		/// Sets the background to the normal color whatever the current item state is, then sets
		/// the font and its color.
		/// </summary>
		protected override void ApplyMenuStyle(MenuStyle style)
		{
			menuStyle = style;

			ApplyColor(menuStyle.itemNormalColor);

			SetFont(menuStyle.font);
			SetFontColor(menuStyle.itemFontColor);
		}

		public void SetDimensions(Vector2 vec)
		{
			dimensions.Set(vec);
		}

		/// <summary>
		/// Sets the rect's width and height for the current anchors, so (200, 50) yields a 200 by
		/// 50 rect even when the anchors stretch.
		/// </summary>
		void ApplyDimensions(Vector2 vec)
		{
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, vec.x);
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, vec.y);
		}

		/// <summary>
		/// Anchors and pivot are written straight to the RectTransform and do not go through a
		/// networked property.
		/// </summary>
		public void SetAnchor(Vector2 min, Vector2 max, Vector2 pivot)
		{
			rectTransform.anchorMin = min;
			rectTransform.anchorMax = max;
			rectTransform.pivot = pivot;
		}

		public void SetInteractable(bool flag)
		{
			interactableFlag.Set(flag);
		}

		/// <summary>
		/// Also resets the visual state: true goes to NORMAL and false to DISABLED. The change
		/// passes through the item state property, which then picks the matching color.
		/// </summary>
		void ApplyInteractable(bool flag)
		{
			button.interactable = flag;

			SetItemState(flag ? ItemState.NORMAL : ItemState.DISABLED);
		}

		public bool GetInteractable()
		{
			return button.interactable;
		}

		public void SetItemState(ItemState itemState)
		{
			this.itemState.Set((int)itemState);
		}

		/// <summary>
		/// The int is cast back to ItemState; a value outside the five handled states leaves the
		/// color unchanged. Colors are read from menuStyle.
		/// </summary>
		void ApplyItemState(int value)
		{
			internalItemState = (ItemState) value;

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

		public void SetText(string text)
		{
			this.text.Set(text);
		}

		void ApplyText(string text)
		{
			textComponent.text = text;
		}

		public string GetText()
		{
			return textComponent.text;
		}

		public void SetFontSize(float value)
		{
			fontSize.Set(value);
		}

		void ApplyFontSize(float value)
		{
			textComponent.fontSize = value;
		}

		public float GetFontSize()
		{
			return textComponent.fontSize;
		}

		void ApplyColor(Color color)
		{
			image.color = color;
		}

		/// <summary>
		/// Null, empty or whitespace-only paths are ignored, so the current sprite and property
		/// value stay as they are.
		/// </summary>
		public void SetImage(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return;

			imageAssetPath.Set(path);
		}

		void ApplyImage(string path)
		{
			// Resources.Load returns null when no Sprite exists at the path, which clears the
			// image's sprite.
			image.sprite = Resources.Load<Sprite>(path);
		}

		public void SetFont(TMP_FontAsset font)
		{
			textComponent.font = font;
		}

		/// <summary>
		/// This int overload writes the text component directly and does not go through the font
		/// size property.
		/// </summary>
		public void SetFontSize(int size)
		{
			textComponent.fontSize = size;
		}

		public void SetFontColor(Color color)
		{
			textComponent.color = color;
		}

		/// <summary>
		/// Highlights only when TakeOwnership returns true; a SELECTED item keeps its state, so
		/// hovering does not override a selection.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (!GetInteractable()) return;

			if (TakeOwnership())
			{
				if (GetItemState() != ItemState.SELECTED)
					SetItemState(ItemState.HIGHLIGHTED);
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (!GetInteractable()) return;

			// Drops HIGHLIGHTED back to NORMAL only while this side owns the element and no lock
			// is held by either side; other states such as PRESSED stay.
			if (IsOwnedByMe() && !IsLockedByMe() && !IsLockedByOther())
			{
				if (GetItemState() == ItemState.HIGHLIGHTED)
					SetItemState(ItemState.NORMAL);
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if (!GetInteractable()) return;

			// As with hover, the pressed look needs ownership to be taken and never replaces
			// SELECTED.
			if (TakeOwnership())
			{
				if (GetItemState() != ItemState.SELECTED)
					SetItemState(ItemState.PRESSED);
			}
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (!GetInteractable()) return;

			// Only a PRESSED state returns to NORMAL on release; ownership is checked here but not
			// taken.
			if (IsOwnedByMe())
			{
				if (GetItemState() == ItemState.PRESSED)
					SetItemState(ItemState.NORMAL);
			}
		}
	}
}
