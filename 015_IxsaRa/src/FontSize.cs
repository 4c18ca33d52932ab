using TelneMex;
using UnityEngine;

/// <summary>
/// Preset text and title sizes, read by SetLatestFontSize.
/// </summary>
public class FontSize : MonoBehaviour
{

    public float textFontSize = 10;
    public float titleFontSize = 14;
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
