/*
 * Polls each frame for an object by name. Once found, it moves that object under this one with a
 * fixed local pose and depth scale, then deactivates itself.
 */
using UnityEngine;

public class PortalViewUISetup : MonoBehaviour
{
    private GameObject portalLoaderManager;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        if(this.portalLoaderManager == null)
        {
            this.portalLoaderManager = GameObject.Find("PortalPlane_Display0");
            if(this.portalLoaderManager != null)
            {
                // Reparenting keeps the world pose, which the following lines override.
                // Deactivating this object stops further polling.
                portalLoaderManager.transform.SetParent(this.transform, true);
                this.portalLoaderManager.transform.localPosition = new Vector3(0f, 0f, -0.1f);
                this.portalLoaderManager.transform.localEulerAngles = new Vector3(-270f, 0f, -180f);
                this.portalLoaderManager.transform.localScale = new Vector3(portalLoaderManager.transform.localScale.x, portalLoaderManager.transform.localScale.y, 5.5f);
                this.gameObject.SetActive(false);
            }
        }
    }
}
