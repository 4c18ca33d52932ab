/*
 * Drives a button's look from three shared properties, interactableFlag, itemState and style, each
 * built with an apply callback and registered by name. Pointer handlers and SetInteractable take
 * ownership and write itemState, and ApplyItemState recolors the background Image and text from
 * the current UIStyle, then fires stateChange. Styling comes from styleRepository when one is set
 * or found in a parent once ready fires, and otherwise from UIStyle.instance. Clicks go through
 * the Unity Button to OnClickHandler, which plays the registered clip and raises onClick, while
 * locks held by others disable the Unity Button via AddLockRule.
 */
using UnityEngine;
using UnityEngine.UI;
using TelneMex;
using System;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class UIButton : UIText, UIInteractable, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Several names alias the five base states, so a switch or comparison treats them as
        /// equal; e.g. ACTIVELY_PRESSED applies the PRESSED colors and highlightSelect behaves as
        /// NORMAL.
        /// </summary>
        public enum ItemState
        {
            DISABLED = 0,
            NORMAL = 1,
            HIGHLIGHTED = 2,
            PRESSED = 3,
            SELECTED = 4,
            Normal = NORMAL,
            Pressed = PRESSED,
            Selected = SELECTED,
            Disabled = DISABLED,
            DEFAULT = NORMAL,
            ACTIVELY_PRESSED = PRESSED,
            highlightSelect = NORMAL,
            required = SELECTED
        }

        public ElementStyle initialStyle = ElementStyle.PRIMARY;

        public UnityEvent onClick = new UnityEvent();
        public UnityEvent<ItemState> stateChange = new UnityEvent<ItemState>();
        private RectTransform rectTransform;
        public Button button;
        private Image backgroundImage;
        NetworkProperty<bool> interactableFlag;
        NetworkProperty<ItemState> itemState;
        NetworkProperty<ElementStyle> style;
        public UIAudioSourceManager uiAudioSourceManager;
        public AudioClip audioClip;

        protected UIStyle uiStyle;

        public UIStyleRepository styleRepository;




        /// <summary>
        /// A set repository wins; otherwise the shared UIStyle.instance is used.
        /// </summary>
        protected UIStyle GetStyle()
        {
            if (styleRepository != null)
            {
                return styleRepository.GetUIStyle();
            }
            return UIStyle.instance;
        }

        protected override void Awake()
        {
            rectTransform = GetComponent<RectTransform>();

            button = GetComponent<Button>();
            if (button)
            {
                button.onClick.AddListener(OnClickHandler);
            } else
            {
                Debug.LogError("No Button");
            }
            backgroundImage = GetComponent<Image>();

            // Without a Button on this object, the first Button in the children is used and its
            // own Image becomes the background.
            if (button == null)
            {
                button = transform.GetComponentInChildren<Button>();
                backgroundImage = button.transform.GetComponent<Image>();
                button.onClick.AddListener(OnClickHandler);
            }
            // Turning off Selectable transitions leaves ApplyItemState as the only thing coloring
            // the background.
            button.transition = Selectable.Transition.None;



            // Both initial values read button.interactable, so the button must be resolved above;
            // a non-interactable button starts DISABLED.
            itemState = new NetworkProperty<ItemState>(ApplyItemState, GetInteractable() ? ItemState.NORMAL : ItemState.DISABLED);

            interactableFlag = new NetworkProperty<bool>(ApplyInteractable, GetInteractable());


            AddProperty("interactableFlag", interactableFlag);
            AddProperty("itemState", itemState);


            // The callback ignores its argument and rereads style.Get(). After ApplyItemState sets
            // the state's text color, the text color is overwritten with the style's plain text
            // color.
            style = new NetworkProperty<ElementStyle>((ElementStyle _style) =>
            {
                ApplyItemState(itemState.Get());
                
                
                if (textComponent != null)
                {
                    textComponent.color = GetStyle().GetTextColor(style.Get());
                }
            }, this.initialStyle);
            AddProperty("style", style);


            // When no repository was assigned, one is looked up in the parents once ready fires.
            // If one is found, the current state colors and the style's sprite are applied again,
            // since earlier colors came from UIStyle.instance.
            ready.AddListener(() =>
            {
                if (styleRepository == null)
                {
                    styleRepository = GetComponentInParent<UIStyleRepository>();
                    if (styleRepository != null)
                    {
                        ApplyItemState(itemState.Get());
                        var image = GetStyle().GetImage(style.Get());
                        if (image != null)
                        {
                            backgroundImage.sprite = image;
                            // Sliced, with pixels-per-unit scaled by 100, so the sprite's borders
                            // are drawn 100 times smaller.
                            backgroundImage.type = Image.Type.Sliced;
                            backgroundImage.pixelsPerUnitMultiplier = 100f;
                        }
                        //Reapply changes that occured while style was not available.
                    }
                }
            });

            base.Awake();
            lockChange.AddListener(AddLockRule);
            // Paints the initial state once so the button shows its colors before any property
            // change.
            ApplyItemState(itemState.Get());
        }

        /// <summary>
        /// When another holder has the lock, the Unity Button is disabled. On unlock it is
        /// re-enabled only if itemState is not DISABLED, so a button turned off with
        /// SetInteractable(false) stays off.
        /// </summary>
        private void AddLockRule()
        {
            if (IsLockedByOther())
            {
                button.interactable = false;
            }
            else
            {
                // Rule: Unlock interactable Flag when unlocked
                if (itemState.Get() != ItemState.DISABLED)
                {
                    button.interactable = true;
                }
            }
        }

        public void SetAnchor(Vector2 min, Vector2 max, Vector2 pivot)
        {
            rectTransform.anchorMin = min;
            rectTransform.anchorMax = max;
            rectTransform.pivot = pivot;
        }

        /// <summary>
        /// e.g. SetInteractable(false) takes ownership, sets the flag, and ApplyInteractable
        /// disables the Unity Button and, for the owner, moves itemState to DISABLED.
        /// </summary>
        public void SetInteractable(bool flag)
        {
            TakeOwnership();
            interactableFlag.Set(flag);
        }
        private void ApplyInteractable(bool flag)
        {
            // A lock held by another overrides the flag.
            if (!IsLockedByOther())
            {
                button.interactable = flag;
            }
            // Only the owner turns the flag into an itemState change.
            if (IsOwnedByMe())
            {
                SetItemState(flag ? ItemState.NORMAL : ItemState.DISABLED);
            }
        }

        public bool GetInteractable()
        {
            return button.interactable;
        }

        public void SetItemState(ItemState state)
        {
            TakeOwnership();
            itemState.Set(state);
        }
        /// <summary>
        /// Any value outside the five base states matches no case and leaves colors unchanged, but
        /// stateChange still fires.
        /// </summary>
        private void ApplyItemState(ItemState state)
        {
            switch (state)
            {
                case ItemState.DISABLED:
                    ApplyColor(GetStyle().GetDisabledColor(style.Get()));
                    ApplyTextColor(GetStyle().GetDisabledTextColor(style.Get()));
                    break;

                case ItemState.NORMAL:
                    ApplyColor(GetStyle().GetNormalColor(style.Get()));
                    ApplyTextColor(GetStyle().GetNormalTextColor(style.Get()));
                    break;

                case ItemState.HIGHLIGHTED:
                    ApplyColor(GetStyle().GetHighlightColor(style.Get()));
                    ApplyTextColor(GetStyle().GetHighlightedTextColor(style.Get()));
                    break;

                case ItemState.PRESSED:
                    ApplyColor(GetStyle().GetPressedColor(style.Get()));
                    ApplyTextColor(GetStyle().GetPressedTextColor(style.Get()));
                    break;

                case ItemState.SELECTED:
                    ApplyColor(GetStyle().GetSelectedColor(style.Get()));
                    ApplyTextColor(GetStyle().GetSelectedTextColor(style.Get()));
                    break;
            }
            stateChange.Invoke(state);
        }

        private ItemState GetItemState()
        {
            return itemState.Get();
        }

        private void ApplyColor(Color color)
        {
            backgroundImage.color = color;
        }

        private void ApplyTextColor(Color color)
        {
            if(textComponent != null)
            {
                textComponent.color = color;
            }
            
        }

        /// <summary>
        /// Pointer handlers skip non-interactable buttons. Enter and down need TakeOwnership to
        /// succeed, and a SELECTED button keeps its state on hover or press.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!GetInteractable())
            {
                return;
            }
            if (TakeOwnership())
            {
                if (GetItemState() != ItemState.SELECTED)
                {
                    SetItemState(ItemState.HIGHLIGHTED);
                }
            }

        }

        /// <summary>
        /// Exit and up act only for the current owner and only undo their own state: HIGHLIGHTED
        /// goes back to NORMAL on exit, and PRESSED goes back to NORMAL on up.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (!GetInteractable())
            {
                return;
            }
            if (IsOwnedByMe())
            {
                if (GetItemState() == ItemState.HIGHLIGHTED)
                {
                    SetItemState(ItemState.NORMAL);
                }
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!GetInteractable())
            {
                return;
            }
            if (TakeOwnership())
            {
                if (GetItemState() != ItemState.SELECTED)
                {
                    SetItemState(ItemState.PRESSED);
                }
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!GetInteractable())
            {
                return;
            }

            if (IsOwnedByMe())
            {
                if (GetItemState() == ItemState.PRESSED)
                {
                    SetItemState(ItemState.NORMAL);
                }

            }
        }

        public void RegisterAudioSourceManager(UIAudioSourceManager uiAudioSourceManager)
        {
            this.uiAudioSourceManager = uiAudioSourceManager;
        }

        /// <summary>
        /// Wired to the Unity Button in Awake: plays the clip first, then raises onClick.
        /// </summary>
        protected void OnClickHandler()
        {
            PlaySound();
            onClick.Invoke();
        }

        public void PlaySound()
        {
            // Needs both a manager, set in the inspector or by a UIAudioSourceManager registering
            // itself, and a clip; otherwise the button stays silent.
            if (uiAudioSourceManager && audioClip)
            {
                uiAudioSourceManager.Play(audioClip);
            }
        }
    }
}
