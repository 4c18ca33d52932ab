/*
 * Shows a quad only while the InputBindingsImageKey action is held, and keeps it in front of the
 * local user's first camera. Start looks up the action and hides the quad. Update shows the quad
 * on press, hides it on release, and repositions it on every frame the key stays down.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.InputSystem;
using IxsaRa.Core;

public class GamepadBindingsVisualization : MonoBehaviour
{
    public GameObject quad;

    private InputAction inputBindingsImageKeyIA;
    // Start is called before the first frame update
    void Start()
    {
        inputBindingsImageKeyIA = ApplicationManager.instance.ixsaraIA.FindAction("InputBindingsImageKey");
        quad.SetActive(false);
    }

    // Update is called once per frame
    void Update()
    {
        if (quad == null)
        {
            return;
        }

        if (inputBindingsImageKeyIA.WasPressedThisFrame()) {quad.SetActive(true);}
        if (inputBindingsImageKeyIA.WasReleasedThisFrame()) {quad.SetActive(false);}
        if(inputBindingsImageKeyIA.IsPressed())
        {
            PlaceInFrontOfCamera();
        }
    }

    void PlaceInFrontOfCamera()
    {
        if (UserManager.instance.GetLocalUser() == null) { return; }
        GameObject cam = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(id: 0);
        Quaternion camQuat = cam.transform.rotation;
        // Places the quad half a unit along the camera's forward axis, scaled by the camera's
        // world x-scale so it keeps the same apparent distance on a scaled rig; e.g. a scale of 2
        // puts it 1 unit ahead.
        this.transform.position = cam.transform.position + camQuat * new Vector3(0f, 0f, 0.5f) * cam.transform.lossyScale.x;
        this.transform.rotation = camQuat;
        // The size uses the same camera scale factor, so the quad's visible size stays constant.
        this.transform.localScale = new Vector3(0.8f, 0.8f, 1f) * cam.transform.lossyScale.x;
    }
}
