/*
 * Keeps a task editor panel shown only while the local user's hand is not tracked, polling each
 * frame the tracking component found on the user's viewing setup.
 */
using UnityEngine;
using IxsaRa.Core;

public class TaskEditorVisability : MonoBehaviour
{
    UnityEngine.XR.Hands.XRHandTrackingEvents xRHandTrackingEvents = new UnityEngine.XR.Hands.XRHandTrackingEvents();
    public GameObject TaskEditorPanel;
    // Start is called before the first frame update
    void Start()
    {
        xRHandTrackingEvents = UserManager.instance.gameObject.GetComponentInChildren<User>().GetViewingSetup().gameObject
           .GetComponentInChildren<UnityEngine.XR.Hands.XRHandTrackingEvents>();

    }

    // Update is called once per frame
    void Update()
    {
        if(xRHandTrackingEvents != null)
        {
            // Equal states mean the panel is out of step: a tracked hand with the panel active
            // hides it, and an untracked hand with the panel hidden shows it.
            if(xRHandTrackingEvents.handIsTracked == TaskEditorPanel.activeSelf)
            {
                    TaskEditorPanel.SetActive(!TaskEditorPanel.activeSelf);
            }
        }
    }
}
