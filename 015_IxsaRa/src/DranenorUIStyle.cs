/*
 * Supplies a UI style made from a dictionary that maps each element style (legacy, default button,
 * on/off toggle, toggle group, checkbox) to a block of background colors, text colors and a
 * sprite. GetUIStyle builds the dictionary once through GetButtonColors, wraps it in a UIStyle and
 * caches the result. Later calls return the same object. The colors come from a small static
 * palette, and every block except the legacy one uses buttonSprite.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;

public class DranenorUIStyle : UIStyleRepository
{
    /// <summary>
    /// The palette is static and shared by every instance, so all styles built here use the same
    /// colors.
    /// </summary>
    private static Color darkgray = new Color(0.34509804f, 0.34509804f, 0.34509804f);
    private static Color gray = new Color(0.6313726f, 0.6313726f, 0.6313726f);
    private static Color lightgray = new Color(0.78431374f, 0.78431374f, 0.78431374f);
    private static Color orange = new Color(0.8392157f, 0.45882353f, 0.02745098f);
    private static Color white = Color.white;

    /// <summary>
    /// The sprite is read only while the blocks are built, so it must be assigned before the first
    /// GetUIStyle call. Changes made after that are not picked up.
    /// </summary>
    public Sprite buttonSprite;

    private UIStyle uiStyle;

    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so each element style can appear only once in this
    /// method.
    /// </summary>
    private Dictionary<ElementStyle, UIStyleBlock> GetButtonColors()
    {
        Dictionary<ElementStyle, UIStyleBlock> styleBlocks = new Dictionary<ElementStyle, UIStyleBlock>();

        // In the legacy block every state has the same dark gray and there is no sprite, so the
        // element looks the same when highlighted, pressed or selected.
        styleBlocks.Add(ElementStyle.Legacy, new UIStyleBlock
        {
            colors = new ColorBlock()
            {
                normalColor = darkgray,
                disabledColor = darkgray,
                highlightedColor = darkgray,
                pressedColor = darkgray,
                selectedColor = darkgray,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            textColors = new ColorBlock()
            {
                normalColor = Color.white,
                disabledColor = Color.white,
                highlightedColor = Color.white,
                pressedColor = Color.white,
                selectedColor = Color.white,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            sprite = null
        });

        /* BUTTON, TOGGLE, CHECKBOX */

        // standard button style
        styleBlocks.Add(ElementStyle.Deffault, new UIStyleBlock
        {
            colors = new ColorBlock()
            {
                normalColor = gray,
                disabledColor = Color.red,
                highlightedColor = gray,
                pressedColor = orange,
                selectedColor = Color.red,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            textColors = new ColorBlock()
            {
                normalColor = Color.white,
                disabledColor = Color.white,
                highlightedColor = Color.white,
                pressedColor = Color.white,
                selectedColor = Color.white,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            sprite = buttonSprite
        });

        // toggle on off style
        styleBlocks.Add(ElementStyle.ToggleOnOff, new UIStyleBlock
        {
            colors = new ColorBlock()
            {
                normalColor = gray,
                disabledColor = gray,
                highlightedColor = lightgray,
                pressedColor = lightgray,
                selectedColor = orange,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            textColors = new ColorBlock()
            {
                normalColor = Color.white,
                disabledColor = lightgray,
                highlightedColor = Color.white,
                pressedColor = Color.white,
                selectedColor = Color.white,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            sprite = buttonSprite
        });

        // Multi toggle style
        styleBlocks.Add(ElementStyle.ToggleGroup, new UIStyleBlock
        {
            colors = new ColorBlock()
            {
                normalColor = gray,
                disabledColor = gray,
                highlightedColor = lightgray,
                pressedColor = lightgray,
                selectedColor = orange,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            textColors = new ColorBlock()
            {
                normalColor = Color.white,
                disabledColor = lightgray,
                highlightedColor = Color.white,
                pressedColor = Color.white,
                selectedColor = Color.white,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            sprite = buttonSprite
        });

        // checkbox style
        styleBlocks.Add(ElementStyle.Checkbox, new UIStyleBlock
        {
            colors = new ColorBlock()
            {
                normalColor = gray,
                disabledColor = gray,
                highlightedColor = gray,
                pressedColor = lightgray,
                selectedColor = orange,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            textColors = new ColorBlock()
            {
                normalColor = Color.white,
                disabledColor = Color.white,
                highlightedColor = Color.white,
                pressedColor = Color.white,
                selectedColor = Color.white,
                colorMultiplier = 1.0f,
                fadeDuration = 0.1f
            },
            sprite = buttonSprite
        });

        // The dictionary holds five entries. Every color block in it uses a multiplier of 1 and a
        // fade time of 0.1 seconds. The default button shows red when disabled or selected and
        // orange when pressed. The two toggle styles have the same values, with orange for
        // selected and light gray disabled text. The checkbox keeps gray when highlighted.
        return styleBlocks;
    }

    public override UIStyle GetUIStyle()
    {
        // The style is built on the first call only, and every later call returns that cached
        // instance.
        if (uiStyle == null)
        {
            uiStyle = new UIStyle(GetButtonColors());
        }

        return uiStyle;
    }
}
