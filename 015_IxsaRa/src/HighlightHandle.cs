using UnityEngine;

/// <summary>
/// Carries no behaviour; only its presence on an object matters.
/// </summary>
public class HighlightHandle : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
