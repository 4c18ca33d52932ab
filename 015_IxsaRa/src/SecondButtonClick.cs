using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Forwards clicks on the first button to the second one. The first button defaults to the button
/// on this object.
/// </summary>
public class SecondButtonClick : MonoBehaviour
{
    public Button firstButton;
    public Button secondButton;
    // Start is called before the first frame update
    void Start()
    {
        if(firstButton == null){
            firstButton = GetComponent<Button>();
        }

        // If either button is missing, no listener is added and clicks do nothing.
        if (firstButton != null && secondButton != null)
        {
            firstButton.onClick.AddListener(() => {
                // When the first button is clicked, trigger the onClick event of the second button
                secondButton.onClick.Invoke();
            });
        }
    }

    // Update is called once per frame
    void Update()
    {

    }
}
