using UnityEngine;
using UnityEngine.UI;

public class MenuVisibility : MonoBehaviour
{
    public Button closeButton;
    void Awake()
    {
        
    }

    // Start is called before the first frame update
    void Start()
    {
        // Closing only deactivates this object, so it can be shown again through SetVisibilty.
        closeButton.onClick.AddListener(() => {
            CloseMenu();
        });
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    private void ApplyVisibilty(bool state)
    {

    }    
    
    public void SetVisibilty(bool state)
    {
        gameObject.SetActive(state);
    }

    public void CloseMenu()
    {
        SetVisibilty(false);
    }
}
