/*
 * Disables every Button3dInteraction under this object while the child RotationKnobHandle reports
 * active, and re-enables them all when it reports inactive.
 */
using UnityEngine;

public class KeyboardControl : MonoBehaviour
{
    private Button3dInteraction[] buttons;

    private void Awake()
    {
        // Collected once here, so buttons added under this object later are not locked or
        // unlocked.
        buttons = GetComponentsInChildren<Button3dInteraction>();
    }

    // Start is called before the first frame update
    void Start()
    {
        // Relies on the button list already gathered in Awake, which runs before Start.
        this.GetComponentInChildren<IxsaRa.Core.RotationKnobHandle>().isActiveEvent.AddListener(ButtonsLocked);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    private void ButtonsLocked(bool locked)
    {
        if(locked)
        {
            DisableAllButtons();
        }
        else
        {
            EnableAllButtons();
        }
    }

    private void DisableAllButtons()
    {
        foreach (var button in buttons)
        {
            button.DisableButton();
        }
    }

    private void EnableAllButtons()
    {
        foreach (var button in buttons)
        {
            button.EnableButton();
        }
    }

}
