using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IxsaRa.Core;
using IxsaRa.UI;

/// <summary>
/// Holds references to the edit panel controls.
/// </summary>
public class EditBoard : MonoBehaviour
{
    public UIImageButton changeColor;
    public UIImageButton changeAnchorColor;

    public UISlider sizeSlider;
    public UISlider scaleSlider;
    public UIText visibilityRangeText;
    public ToggleGroup visibilityRange;

    public UIText fontSizeText;

    public ToggleGroup fontSize;

    public UIToggle billboardToggle;    

    public UnityEngine.UI.Button CloseButton;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

}
