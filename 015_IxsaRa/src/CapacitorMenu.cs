/*
 * Connects the capacitor menu's sliders, labels and material toggles to the CapacitorLogic
 * singleton. The voltage and plate-size sliders push their values into CapacitorLogic. The energy,
 * distance, capacitance and charge sliders only format the values they receive into their labels,
 * and the energy value also drives a green or red feedback image. Toggles are labelled from the
 * logic's permittivity dictionary and select a dielectric when switched on, and the reset button
 * restores the stored initial values. Start reads CapacitorLogic.instance directly, so that
 * singleton must already be set when this Start runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;

public class CapacitorMenu : MonoBehaviour
{
    public UISlider spannung;
    public float spannungInitialValue;
    public UISlider hoehe;
    public float hoeheInitialValue;
    public UISlider energie;
    public UISlider abstand;
    public UISlider kapazitat;
    public UISlider ladung;
    public UIText permittivitat;
    public UIButton reset;
    public UIImage feedback;
    /// <summary>
    /// Whether the feedback image currently shows the green state, so the image is only swapped
    /// when the state actually flips.
    /// </summary>
    private bool success;

    public List<UIToggle> materialToggleOptions = new List<UIToggle>();

    public static CapacitorMenu instance { get; private set; }

    private void Start()
    {
        // A second menu removes only this component, not its GameObject, and skips all listener
        // wiring.
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        else
        {
            instance = this;
        }

        success = false;

        spannung.ready.AddListener(() =>
        {
            // When a slider becomes ready, only the client that owns it forwards its value to
            // CapacitorLogic.
            if (spannung.IsOwnedByMe())
            {
                UpdateSpannung(spannung.GetValue());
            }
        });

        spannung.GetSlider().onValueChanged.AddListener((value) =>
        {
            UpdateSpannung(spannung.GetValue());
        });

        hoehe.ready.AddListener(() =>
        {
            if (hoehe.IsOwnedByMe())
            {
                UpdateHoehe(hoehe.GetValue());
            }
        });

        hoehe.GetSlider().onValueChanged.AddListener((value) =>
        {
            UpdateHoehe(value);
        });

        energie.registered.AddListener(() =>
        {
            energie.SetText($"Energie (W): {energie.GetValue():0.0000} J");
        });

        energie.valueChanged.AddListener((value) =>
        {
            energie.SetText($"Energie (W): {value:0.0000} J");
            // Example: energy 1.00 turns the image green once, and later values inside the band do
            // nothing. Energy 1.20 turns it red only if it was green. A value of exactly 0.95 or
            // 1.05 matches neither branch, so the image stays as it was.
            if (value > 0.95 && value < 1.05 && !success)
            {
                feedback.SetImage("UIIcons/a_Traffic_green");
                success = true;
            }
            else if (value < 0.95 || value > 1.05)
            {
                if(success)
                {
                    feedback.SetImage("UIIcons/a_Traffic_red");
                    success = false;
                }
            }
        });

        abstand.registered.AddListener(() =>
        {
            abstand.SetText($"Abstand: {abstand.GetValue():0.000} m");
        });

        abstand.valueChanged.AddListener((value) =>
        {
            abstand.SetText($"Abstand: {value:0.000} m");
        });
        

        kapazitat.registered.AddListener(() =>
        {
            kapazitat.SetText($"Kapazität (C): {kapazitat.GetValue():0.000000000} F");
        });

        kapazitat.valueChanged.AddListener((value) =>
        {
            kapazitat.SetText($"Kapazität (C): {value:0.000000000} F");
        });

        ladung.registered.AddListener(() =>
        {
            ladung.SetText($"Ladung (E): {ladung.GetValue():0.000000000} C");
        });

        ladung.valueChanged.AddListener((value) =>
        {
            ladung.SetText($"Ladung (E): {value:0.000000000} C");
        });

        FillToggleOptions();

        reset.GetComponent<Button>().onClick.AddListener(() =>
        {
            Reset();
        });
    }

    private void Reset()
    {
        spannung.SetValue(spannungInitialValue);
        UpdateSpannung(spannungInitialValue);

        hoehe.SetValue(hoeheInitialValue);
        UpdateHoehe(hoeheInitialValue);

        // Reset always falls back to the first toggle and the first material label.
        materialToggleOptions[0].GetComponent<Toggle>().isOn = true;
        UpdateMaterial();
    }

    private void UpdateSpannung(float value)
    {
        spannung.SetText($"Spannung (U): {value} V");
        CapacitorLogic.instance.SetVoltage(spannung.GetValue());
    }

    private void UpdateHoehe(float value)
    {
        hoehe.SetText($"Höhe/Breite {value:0.00} m");
        // The plate is square: one slider value sets both height and width.
        CapacitorLogic.instance.SetPlateDimensions(value, value);
    }

    private void UpdateMaterial()
    {
        // Always selects the material written on the first toggle, so at least one toggle must
        // exist.
        permittivitat.TakeOwnership();
        CapacitorLogic.instance.SelectDielectricum(materialToggleOptions[0].GetText());
    }

    public void FillToggleOptions()
    {
        // Keys go to toggles in the dictionary's enumeration order. Example: 5 materials and 3
        // toggles label only the first 3, and surplus keys are skipped.
        List<string> dielectricMaterials = CapacitorLogic.instance.permittivityDict.Keys.ToList();
        int i = 0;
        foreach (string material in dielectricMaterials)
        {
            if (i < materialToggleOptions.Count())
            {
                materialToggleOptions[i].SetText(material);
            }
            i++;
        }


        foreach(UIToggle toggle in materialToggleOptions)
        {
            // Each call adds another listener per toggle. The listener fires on both on and off
            // changes, but only a toggle turning on selects its material.
            toggle.GetComponent<Toggle>().onValueChanged.AddListener((value) =>
            {
                if (toggle.GetComponent<Toggle>().isOn)
                {
                    CapacitorLogic.instance.SelectDielectricum(toggle.GetText());
                }
            });
        }


        // The initial dielectric is the first toggle's material.
        UpdateMaterial();

    }
}
