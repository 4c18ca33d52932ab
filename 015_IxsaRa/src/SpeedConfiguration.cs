using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;

public class SpeedConfiguration : MonoBehaviour
{
    //Button objects and movement script reference
    public List<Button> speedConfigurationButtons = new List<Button>();
    private MachineMovement machineMovement;

    void Awake()
    {
        
    }

    // Start is called before the first frame update
    void Start()
    {
        machineMovement = GetComponent<MachineMovement>();
        // Set up onclick listener
        foreach (Button button in speedConfigurationButtons)
        {
            // The button is captured per iteration. C# foreach gives each lambda its own variable.
            button.onClick.AddListener(() => ChangeSpeed(button.gameObject));
        }
        // Selects the first button on start. This throws if the list is empty.
        speedConfigurationButtons[0].onClick.Invoke();
    }

    /// <summary>
    /// Applies the new machine speed and changes the button states
    /// </summary>
    /// <param name="gameObject"></param>
    private void ChangeSpeed(GameObject gameObject)
    {
        UpdateButtonsState(gameObject);

        // The button label is the speed, divided by 1000. For example, the label "50" gives a step
        // of 0.05. A non-numeric label throws.
        float newSpeed = float.Parse(gameObject.GetComponent<UIButton>().GetText(), CultureInfo.InvariantCulture);
        newSpeed *= 0.001f;
        machineMovement.SetStepIncrement(newSpeed);
    }

    /// <summary>
    /// Change button state for the color availabilty
    /// </summary>
    /// <param name="gameObject">New button to set pressed state</param>
    private void UpdateButtonsState(GameObject gameObject)
    {
        foreach (Button button in speedConfigurationButtons)
        {
            if(button.gameObject == gameObject)
            {
                button.GetComponent<UIButton>().SetItemState(UIButton.ItemState.PRESSED);
            }
            else 
            {
                button.GetComponent<UIButton>().SetItemState(UIButton.ItemState.NORMAL);
            }   
        }
    }
}
