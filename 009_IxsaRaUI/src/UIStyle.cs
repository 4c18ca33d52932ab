/*
 * Turns a sixteen-color palette into per-style button looks. Colors holds the palette and a
 * built-in default. UIStyle.CreateButtonColors maps five ElementStyle keys to UIStyleBlocks, each
 * with background colors, text colors and a sprite, and UIStyle's getters read single entries from
 * that map. UIStyle.instance lazily builds one shared style from the default palette, while the
 * constructors accept another palette or a ready-made map. UIStyleRepository is the abstract hook
 * for components that hand out a UIStyle.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    /// <summary>
    /// Every field is private, set only by the constructor and read through its own getter, so a
    /// Colors object does not change after construction.
    /// </summary>
    public class Colors
    {
        private Color Primary;
        private Color HighlightColor;
        private Color SecondaryColor;
        private Color TertiaryColor;
        private Color LightPrimary;
        private Color LighterPrimary;
        private Color LightestPrimary;
        private Color PrimaryOffWhite;
        private Color PrimaryOffWhite2;
        private Color ItemNormalColor;
        private Color ItemDisabledColor;
        private Color ItemSelectedColor;
        private Color DisabledColor;
        private Color TextColor;
        private Color SelectedTextColor;
        private Color ItemTextColor;        

        /// <summary>
        /// Arguments are matched by position alone; because all sixteen are Color, swapping two of
        /// them still compiles but swaps those two roles.
        /// </summary>
        public Colors(
            Color primary,
            Color highlight,
            Color secondary,
            Color tertiary,

            Color lightPrimary,
            Color lighterPrimary,
            Color lightestPrimary,

            Color primaryOffWhite,
            Color primaryOffWhite2,
            Color itemNormalColor,
            Color itemDisabledColor,
            Color itemSelectedColor,

            Color disabledColor,

            Color textColor,
            Color selectedTextColor,
            Color itemTextColor)
        {
            Primary = primary;
            HighlightColor = highlight;
            SecondaryColor = secondary;
            TertiaryColor = tertiary;

            LightPrimary = lightPrimary;
            LighterPrimary = lighterPrimary;
            LightestPrimary = lightestPrimary;

            PrimaryOffWhite = primaryOffWhite;
            PrimaryOffWhite2 = primaryOffWhite2;
            
            ItemNormalColor = itemNormalColor;
            ItemDisabledColor = itemDisabledColor;
            ItemSelectedColor = itemSelectedColor;

            DisabledColor = disabledColor;

            TextColor = textColor;
            SelectedTextColor = selectedTextColor;
            ItemTextColor = itemTextColor;
        }
        /// <summary>
        /// Color is a struct, so each getter returns a copy that callers can change without
        /// affecting the palette.
        /// </summary>
        public Color GetPrimary() { return Primary; }
        public Color GetHighlight() { return HighlightColor; }
        public Color GetSecondary() { return SecondaryColor; }
        public Color GetTertiary() { return TertiaryColor; }
        public Color GetLightPrimary() { return LightPrimary; }
        public Color GetLighterPrimary() { return LighterPrimary; }
        public Color GetLightestPrimary() { return LightestPrimary; }
        public Color GetPrimaryOffWhite() { return PrimaryOffWhite; }
        public Color GetPrimaryOffWhite2() { return PrimaryOffWhite2; }
        public Color GetItemNormalColor() { return ItemNormalColor; }
        public Color GetItemDisabledColor() { return ItemDisabledColor; }
        public Color GetItemSelectedColor() { return ItemSelectedColor; }
        public Color GetDisabledColor() { return DisabledColor; }
        public Color GetTextColor() { return TextColor; }
        public Color GetSelectedTextColor() { return SelectedTextColor; }
        public Color GetItemTextColor() { return ItemTextColor; }


        /// <summary>
        /// Built when Colors is first used. The first eight arguments are, in order, primary,
        /// highlight, secondary, tertiary, light primary, lighter primary, lightest primary and
        /// primary off-white; the rest are labelled inline. UIStyle falls back to this palette when
        /// given no Colors.
        /// </summary>
        public static Colors defaultColors = new Colors(
            new Color(0f, 0.3019608f, 0.44313726f),
            new Color(0.9607843f, 0.7647059f, 0.25882354f),
            new Color(0.5058824f, 0.25882354f, 0.7490196f),
            new Color(0.62352943f, 0.80784315f, 0.3882353f),
            new Color(0.18039216f, 0.4509804f, 0.61960787f),
            new Color(0.22745098f, 0.5647059f, 0.77254903f),
            new Color(0.6117647f, 0.78039217f, 0.8862745f),
            new Color(0.76862746f, 0.87058824f, 0.93333334f),
            new Color(0.8f, 0.8f, 0.8f),                        // primary off-white 2
            Color.white,                                        // item normal color
            Color.gray,                                         // item disabled color
            Color.white,                                        // item selected color
            Color.gray,                                         // disabled color
            Color.white,                                        // text color
            Color.black,                                        // selected text color
            Color.black                                         // item text color
            );
    }


    /// <summary>
    /// A style is the buttonColors map plus lookups; every getter indexes that map, so asking for a
    /// style it lacks throws KeyNotFoundException.
    /// </summary>
    [Serializable]
    public class UIStyle : PropertyAttribute
    {
        /// <summary>
        /// Backing field for instance; it is assigned only in that getter.
        /// </summary>
        private static UIStyle _instance;
        public static UIStyle instance
        {
            // Created on first read with the default palette; every later read returns the same
            // object.
            get
            {
                if(_instance == null)
                {
                    _instance = new UIStyle();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Keyed by ElementStyle; each UIStyleBlock carries one ColorBlock for the background, one
        /// for the text and a sprite.
        /// </summary>
        [Header("Button Settings")]
        public Dictionary<ElementStyle, UIStyleBlock> buttonColors;        

        /// <summary>
        /// A null palette falls back to Colors.defaultColors, so new UIStyle() matches the shared
        /// instance.
        /// </summary>
        public UIStyle(Colors colors = null)
        {
            buttonColors = CreateButtonColors(colors == null ? Colors.defaultColors : colors);
        }

        /// <summary>
        /// Keeps the caller's dictionary by reference instead of building one, so later changes to
        /// it show in this style, and styles it lacks throw in the getters.
        /// </summary>
        public UIStyle(Dictionary<ElementStyle, UIStyleBlock> buttonColors)
        {
            this.buttonColors = buttonColors;
        }

        /// <summary>
        /// Builds a fresh map on each call, so its Add calls cannot clash with earlier entries;
        /// adding one key twice here would throw ArgumentException. Every block uses
        /// colorMultiplier 1, which leaves the colors unscaled, a 0.1-second fade between states
        /// and no sprite. Text colors are fixed, black for ITEM and SELECTED and white for the
        /// other three, and are not taken from the palette.
        /// </summary>
        public static Dictionary<ElementStyle, UIStyleBlock> CreateButtonColors(Colors colors)
        {
            Dictionary<ElementStyle, UIStyleBlock> buttonColors = new Dictionary<ElementStyle, UIStyleBlock>();

            // ITEM: normal and selected use the item colors and disabled uses the item disabled
            // color, while hover and press both show primary off-white 2.
            buttonColors.Add(ElementStyle.ITEM, new UIStyleBlock()
            {
                colors = new ColorBlock()
                {
                    normalColor = colors.GetItemNormalColor(),
                    disabledColor = colors.GetItemDisabledColor(),
                    highlightedColor = colors.GetPrimaryOffWhite2(),
                    pressedColor = colors.GetPrimaryOffWhite2(),
                    selectedColor = colors.GetItemSelectedColor(),
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                textColors = new ColorBlock()
                {
                    normalColor = Color.black,
                    disabledColor = Color.black,
                    highlightedColor = Color.black,
                    pressedColor = Color.black,
                    selectedColor = Color.black,
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                sprite = null
            });            
            // SELECTED rests on primary off-white and keeps it when selected; disabled uses the
            // general disabled color, and hover and press share primary off-white 2.
            buttonColors.Add(ElementStyle.SELECTED, new UIStyleBlock()
            {
                colors = new ColorBlock()
                {
                    normalColor = colors.GetPrimaryOffWhite(),
                    disabledColor = colors.GetDisabledColor(),
                    highlightedColor = colors.GetPrimaryOffWhite2(),
                    pressedColor = colors.GetPrimaryOffWhite2(),
                    selectedColor = colors.GetPrimaryOffWhite(),
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                textColors = new ColorBlock()
                {
                    normalColor = Color.black,
                    disabledColor = Color.black,
                    highlightedColor = Color.black,
                    pressedColor = Color.black,
                    selectedColor = Color.black,
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                sprite = null
            });

            // PRIMARY gets lighter with interaction: primary at rest, light primary on hover, and
            // lighter primary when pressed or selected; disabled is primary off-white.
            buttonColors.Add(ElementStyle.PRIMARY, new UIStyleBlock()
            {
                colors = new ColorBlock()
                {
                    normalColor = colors.GetPrimary(),
                    disabledColor = colors.GetPrimaryOffWhite(),
                    highlightedColor = colors.GetLightPrimary(),
                    pressedColor = colors.GetLighterPrimary(),
                    selectedColor = colors.GetLighterPrimary(),
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                textColors = new ColorBlock()
                {
                    normalColor = Color.white,
                    disabledColor = Color.white,
                    highlightedColor = Color.white,
                    pressedColor = Color.white,
                    selectedColor = Color.white,
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                sprite = null
            });
            // SECONDARY starts one step lighter than PRIMARY: light primary at rest, lighter on
            // hover, lightest when pressed, primary off-white 2 when selected and primary
            // off-white when disabled.
            buttonColors.Add(ElementStyle.SECONDARY, new UIStyleBlock()
            {
                colors = new ColorBlock()
                {
                    normalColor = colors.GetLightPrimary(),
                    disabledColor = colors.GetPrimaryOffWhite(),
                    highlightedColor = colors.GetLighterPrimary(),
                    pressedColor = colors.GetLightestPrimary(),
                    selectedColor = colors.GetPrimaryOffWhite2(),
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                textColors = new ColorBlock()
                {
                    normalColor = Color.white,
                    disabledColor = Color.white,
                    highlightedColor = Color.white,
                    pressedColor = Color.white,
                    selectedColor = Color.white,
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                sprite = null
            });
            // TabButton matches SECONDARY in every state except normal, where it uses primary as
            // PRIMARY does.
            buttonColors.Add(ElementStyle.TabButton, new UIStyleBlock()
            {
                colors = new ColorBlock()
                {
                    normalColor = colors.GetPrimary(),
                    disabledColor = colors.GetPrimaryOffWhite(),
                    highlightedColor = colors.GetLighterPrimary(),
                    pressedColor = colors.GetLightestPrimary(),
                    selectedColor = colors.GetPrimaryOffWhite2(),
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                textColors = new ColorBlock()
                {
                    normalColor = Color.white,
                    disabledColor = Color.white,
                    highlightedColor = Color.white,
                    pressedColor = Color.white,
                    selectedColor = Color.white,
                    colorMultiplier = 1.0f,
                    fadeDuration = 0.1f,
                },
                sprite= null
            });
            return buttonColors;
        }

        /// <summary>
        /// Each background getter reads one state from the style's ColorBlock; for example,
        /// GetHighlightColor(ElementStyle.PRIMARY) on the default style returns the light primary
        /// color.
        /// </summary>
        public Color GetNormalColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.colors.normalColor;
        }
        public Color GetDisabledColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.colors.disabledColor;
        }
        public Color GetHighlightColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.colors.highlightedColor;
        }
        public Color GetPressedColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.colors.pressedColor;
        }
        public Color GetSelectedColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.colors.selectedColor;
        }
        

        /// <summary>
        /// Same result as GetNormalTextColor.
        /// </summary>
        public Color GetTextColor(ElementStyle style)
        {
            return GetNormalTextColor(style);
        }
        /// <summary>
        /// Text getters read the textColors block. In the built-in map every state of a style has
        /// the same text color, so for one style they all return the same value.
        /// </summary>
        public Color GetNormalTextColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.textColors.normalColor;
        }
        public Color GetDisabledTextColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.textColors.disabledColor;
        }        
        public Color GetHighlightedTextColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.textColors.highlightedColor;
        }
        public Color GetPressedTextColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.textColors.pressedColor;
        }
        public Color GetSelectedTextColor(ElementStyle style)
        {
            UIStyleBlock styleBlock = buttonColors[style];
            return styleBlock.textColors.selectedColor;
        }

        /// <summary>
        /// Returns the whole background ColorBlock; ColorBlock is a struct, so changing the result
        /// leaves the stored style as it was.
        /// </summary>
        public ColorBlock GetColorBlock(ElementStyle style)
        {
            return buttonColors[style].colors;
        }

        /// <summary>
        /// Null for every block built by CreateButtonColors; a sprite appears only when the map
        /// comes from elsewhere.
        /// </summary>
        public Sprite GetImage(ElementStyle style)
        {
            return buttonColors[style].sprite;
        }
    }

    /// <summary>
    /// Components that supply a UIStyle derive from this and implement GetUIStyle; how the style is
    /// built is left to them.
    /// </summary>
    public abstract class UIStyleRepository : MonoBehaviour
    {
        public abstract UIStyle GetUIStyle();        
    }
}
