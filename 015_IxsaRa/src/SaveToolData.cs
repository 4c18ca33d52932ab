using UnityEngine;
using UnityEngine.UI;

using TelneMex;
using IxsaRa.UI;
using System.Globalization;

/// <summary>
/// Shows a calculated circle as preview text and copies it into the saved tool fields when the
/// button is clicked.
/// </summary>
public class SaveToolData : MonoBehaviour
{
    #region TextComponents

    //Button Ui Element for functionality
    private Button button;

    //Text UI Elements for Radius and Center x,y,z
    public UIText radiusText;  
    public UIText xText;  
    public UIText yText;  
    public UIText zText;  

    //Text UI Elements for the new Radius and the new center for the user to see
    public UIText newRadiusText;  
    public UIText newXText;  
    public UIText newYText;  
    public UIText newZText; 

    //Text UI Elements for the new Radius and the new center to save.
    public UIText SelectedTool_Radius;
    public UIText SelectedTool_X;  
    public UIText SelectedTool_Y;  
    public UIText SelectedTool_Z;  

    #endregion

    private Vector3 center;
    private float radius;

    void Awake()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(() => SetValues());
    }

    /// <summary>
    /// Saves the new values for the circle
    /// </summary>
    /// <param name="center"> Circle middle point</param>
    /// <param name="radius"> Circle radius</param>
    public void SetNewValues(Vector3 center, float radius)
    {
        // Each networked text is taken over before it is set. Otherwise the write would not come
        // from this client.
        newRadiusText.TakeOwnership();
        // The preview uses 3 decimals with the invariant culture, so the separator is always '.',
        // for example 12.346.
        newRadiusText.SetText(radius.ToString("F3", CultureInfo.InvariantCulture));
        newXText.TakeOwnership();
        newXText.SetText(center.x.ToString("F3", CultureInfo.InvariantCulture));
        newYText.TakeOwnership();
        newYText.SetText(center.y.ToString("F3", CultureInfo.InvariantCulture));
        newZText.TakeOwnership();
        newZText.SetText(center.z.ToString("F3", CultureInfo.InvariantCulture));
        this.center = center;
        this.radius = radius;
    }

    /// <summary>
    /// Saves the new edited values in the correct ui texts
    /// </summary>
    private void SetValues()
    {
        radiusText.TakeOwnership();
        radiusText.SetText(newRadiusText.GetText());
        xText.TakeOwnership();
        xText.SetText(newXText.GetText());
        yText.TakeOwnership();
        yText.SetText(newYText.GetText());
        zText.TakeOwnership();
        zText.SetText(newZText.GetText());
        SelectedTool_Radius.TakeOwnership();
        // The saved values are written at 6 decimals from the stored numbers, not from the
        // 3-decimal preview. If SetNewValues never ran, zeros are saved.
        SelectedTool_Radius.SetText(radius.ToString("F6", CultureInfo.InvariantCulture));
        SelectedTool_X.TakeOwnership();
        SelectedTool_X.SetText(center.x.ToString("F6", CultureInfo.InvariantCulture));
        SelectedTool_Y.TakeOwnership();
        SelectedTool_Y.SetText(center.y.ToString("F6", CultureInfo.InvariantCulture));
        SelectedTool_Z.TakeOwnership();
        SelectedTool_Z.SetText(center.z.ToString("F6", CultureInfo.InvariantCulture));
    }

    void Start()
    {
        
    }



    
}
