using UnityEngine;

public class AnzeigeButtonsHandler : MonoBehaviour
{
    //Gameobjects for the buttons containers.
    public GameObject speedButtons;
    public GameObject emptyButtons;

    /// <summary>
    /// swaps the visua feedback for start and pause buttons
    /// </summary>
    /// <param name="state">true for start and false for pause button state</param>
    public void AnzeigeSpeedButtonsHandler(bool state)
    {
        speedButtons.SetActive(state);
        emptyButtons.SetActive(!state);
    }

}
