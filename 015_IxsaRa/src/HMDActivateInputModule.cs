/*
 * In Awake, the first BaseInputModule on the current event system is switched off while this
 * component is enabled, and a RemoteInputModule there is switched on, or is added with this
 * component's enabled state when none exists.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;


public class HMDActivateInputModule : MonoBehaviour
{
    void Awake()
    {
        EventSystem.current.gameObject.GetComponent<BaseInputModule>().enabled = !this.enabled;
        if (EventSystem.current.gameObject.GetComponent<Futurus.RemoteInput.RemoteInputModule>() == null)
        {
            EventSystem.current.gameObject.AddComponent<Futurus.RemoteInput.RemoteInputModule>().enabled = this.enabled;
        }
        else
        {
            EventSystem.current.gameObject.GetComponent<Futurus.RemoteInput.RemoteInputModule>().enabled = true;
        }
    }

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
