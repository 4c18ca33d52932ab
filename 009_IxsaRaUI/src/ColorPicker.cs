/*
 * Tracks which child button is the chosen colour swatch by comparing a colour with each button's
 * normal tint. Awake collects the buttons once, so the setters need Awake to have run first.
 * SetValueWithoutNotify moves the selection marker, the selectionGameObject of
 * ColorPickerButtonsRegisteration, from the old button to the matching one. SetValue does the same
 * and then raises onValueChanged, and GetValue reads the chosen button's colour back, or
 * Color.clear when none is chosen.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;


namespace IxsaRa.UI
{
    public class ColorPicker : MonoBehaviour
    {
        private List<Button> colorButtons;
        private Button selectedColor;
        
        public UnityEvent<Color> onValueChanged = new UnityEvent<Color>();

        void Awake()
        {
            colorButtons = GetComponentsInChildren<Button>().ToList();
        }

        public void SetValue(Color value)
        {
            SetValueWithoutNotify(value);
            // Raised with the value passed in, even when no swatch matched it.
            onValueChanged.Invoke(value);
        }

        public void SetValueWithoutNotify(Color value)
        {
            foreach (var button in colorButtons)
            {
                // Colours are compared for exact equality, so a colour that matches no swatch
                // leaves the selection as it was, and if several swatches match, the last one in
                // child order ends up selected.
                if (button.GetComponent<Button>().colors.normalColor == value)
                {
                    if (selectedColor != button)
                    {
                        if (selectedColor)
                        {
                            selectedColor.GetComponent<ColorPickerButtonsRegisteration>().selectionGameObject.SetActive(false);
                        }
                        button.GetComponent<ColorPickerButtonsRegisteration>().selectionGameObject.SetActive(true);
                        selectedColor = button;
                    }
                }
            }
        }

        public Color GetValue()
        {
            if (selectedColor)
            {
                return selectedColor.GetComponent<Button>().colors.normalColor;
            }

            return Color.clear;
        }
    }
}
