using TelneMex;
using TMPro;

/// <summary>
/// A text field of an annotation (body, title, page index): adds the named string property
/// ("text", "title", "pageIndex") to the annotation that collects it and shows its value on the
/// TMP text of this object, as ImageProperty does for the "image" property.
/// </summary>
public class TextProperty : NetworkBehaviour
{
    public string propertyName = "text";

    public override void Register(NetworkObject networkObject)
    {
        TMP_Text text = GetComponent<TMP_Text>();
        networkObject.AddProperty(propertyName, new NetworkProperty<string>(value => text.text = value, ""));
    }
}
