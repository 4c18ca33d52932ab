using UnityEngine;

public class UIToggleRange : MonoBehaviour
{
    /// <summary>
    /// The range this toggle stands for; defaults to 0 to 1.
    /// </summary>
    public Range<float> range = new Range<float>(0, 1);
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
