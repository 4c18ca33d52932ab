/*
 * Lets the user pick a timeline offset from a set of buttons. The clicked button is marked
 * Selected and the others Normal. Its text, read as seconds, sets both the shared offset and the
 * metronome tempo.
 */
using TelneMex;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;

public class SelectTimeLineOffset : MonoBehaviour
{
    public List<UIButton> options = new List<UIButton>();

    private SharedInterpolationSettings sharedInterpolationSettings;
    private Metronome metronome;


    void Start()
    {

        sharedInterpolationSettings = GameObject.Find("NetworkConnection").GetComponent<SharedInterpolationSettings>();
        metronome = GameObject.Find("Metronome").GetComponent<Metronome>();
        foreach (UIButton button in options)
                button.gameObject.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // foreach gives each iteration its own button variable, so each listener
                    // selects its own button.
                    SelectOption(button);
                });
    }

    void Update()
    {
        
    }

    private void SelectOption(UIButton clicked)
    {
        // Deactivate all options
        foreach (UIButton button in options)
        {
            if (button != clicked)
                button.SetItemState(UIButton.ItemState.Normal);
        }

        clicked.SetItemState(UIButton.ItemState.Selected);

        sharedInterpolationSettings.TakeOwnership();
        // Parsed with the invariant culture, so "0.5" means half a second, giving offset 0.5 and
        // 60 / 0.5 = 120 BPM. Non-numeric text makes float.Parse throw after the button states
        // have already changed.
        sharedInterpolationSettings.SetTimelineOffset(float.Parse(clicked.GetText(), CultureInfo.InvariantCulture));
        metronome.SetBPM(60 / float.Parse(clicked.GetText(), CultureInfo.InvariantCulture));


    }
}
