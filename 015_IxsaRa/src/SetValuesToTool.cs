/*
 * On click, writes a random whole number into each of four shared text fields found by name
 * through Fixture references, taking ownership of each field first.
 */
using UnityEngine;
using UnityEngine.UI;
using TelneMex;
using IxsaRa.UI;

public class SetValuesToTool : MonoBehaviour
{
    private Button button;

    private UIText radiusText;  
    private UIText xText;  
    private UIText yText;  
    private UIText zText; 

    void Awake()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(() => SetValues());

        // The callbacks may assign the fields after Awake; a field still null on click is skipped.
        Fixture.Reference<UIText>("SelectedTool_Radius",(UIText text)=>radiusText = text);
        Fixture.Reference<UIText>("SelectedTool_X",(UIText text)=>xText = text);
        Fixture.Reference<UIText>("SelectedTool_Y",(UIText text)=>yText = text);
        Fixture.Reference<UIText>("SelectedTool_Z",(UIText text)=>zText = text);
    }
    private void SetValues()
    {
        
        Debug.Log("Setting values");
        if(radiusText)
        {
            radiusText.TakeOwnership();
            // With int arguments, Random.Range excludes its upper bound, so each value is 0 to
            // 100.
            radiusText.SetText(UnityEngine.Random.Range(0,101)+"");
        }
        if(xText)
        {
            xText.TakeOwnership();
            xText.SetText(UnityEngine.Random.Range(0,101)+"");
        }
        if(yText)
        {
            yText.TakeOwnership();
            yText.SetText(UnityEngine.Random.Range(0,101)+"");
        }
        if(zText)
        {
            zText.TakeOwnership();
            zText.SetText(UnityEngine.Random.Range(0,101)+"");
        }
    }
    void Start()
    {
        
    }



    
}
