/*
 * A networked colour for the Image on this object, starting white. Typing in the input field turns
 * it red and clicking save turns it grey. SetColor takes ownership and sets the property, whose
 * apply callback tints the Image.
 */
using UnityEngine;
using TelneMex;
using IxsaRa.UI;
using IxsaRa;
using UnityEngine.UI;
using TMPro;


public class IndecatorColor : NetworkObject
{
    NetworkProperty<Color> indecatorColor;

    public TMP_InputField inputField;

    public Button saveButton;

    protected override void Awake()
    {
        // The property is created and registered before base.Awake.
        indecatorColor = new NetworkProperty<Color>(ApplyColor, Color.white);
        AddProperty("indecatorColor", indecatorColor);

        if (inputField != null)
        {
            // Any text change, including clearing the field, sets red; listeners are wired only
            // for references assigned before Awake.
            inputField.onValueChanged.AddListener(a => SetColor(Color.red));
        }
        if (saveButton != null)
        {
            saveButton.onClick.AddListener(() => SetColor(Color.grey));
        }

        base.Awake();
        
    }

    private void ApplyColor(Color color)
    {
        GetComponent<Image>().color= color;
    }

    public void  SetColor(Color color)
    {
        TakeOwnership();
        indecatorColor.Set(color);
    }
}
