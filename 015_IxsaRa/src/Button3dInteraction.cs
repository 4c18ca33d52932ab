using TelneMex;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Button pressed by a trigger collider such as a ray or hand; fires down, up, hold and reset
/// events.
/// </summary>
public class Button3dInteraction : MonoBehaviour
{
    public UnityEvent buttonDown = new UnityEvent();
    public UnityEvent buttonUp = new UnityEvent();
    public UnityEvent buttonHold = new UnityEvent();
    public UnityEvent buttonReset = new UnityEvent();

    [SerializeField] private Collider meshCollider;
    [SerializeField] private bool isToggle;
    [SerializeField] private float cooldownTime;
    public KeyBoardButtonsAudioHandler audioHandler;

    private float timer;
    private bool isActive;
    private Collider rayCollider;

    private void Awake()
    {
        if(meshCollider == null)
        {
            meshCollider = GetComponent<Collider>();
        }
        // The collider is forced to a trigger so the OnTrigger callbacks fire instead of physical
        // collisions.
        meshCollider.isTrigger = true;

        if(IxsaRa.Core.CameraRaycastObjectRegistration.instance != null)
        {
            IxsaRa.Core.CameraRaycastObjectRegistration.instance.RegisterObject(gameObject, true);
        }
    }

    private void FixedUpdate()
    {
        if (isActive && (object)rayCollider != null)
        {
            //if hovering object does not exist anymore or is not active (parent active not checked)
            if (rayCollider == null || !rayCollider.gameObject.activeInHierarchy)
            {
                // A hovering collider that was destroyed or deactivated never sends OnTriggerExit,
                // so the exit is simulated here.
                OnTriggerExit(null);
            }
        }

        //Reduce global timer
        if (timer > 0)
        {
            timer -= Time.fixedDeltaTime;
        }
    }

    public void EnableButton()
    {
        meshCollider.enabled = true;
    }

    public void DisableButton()
    {
        meshCollider.enabled = false;
    }

    private void OnTriggerEnter(Collider other)
    {
        // do nothing when button is still in cool down time
        if(timer > 0)
        {
            return;
        }
        // play audio
        if (audioHandler)
        {
            audioHandler.SetPlayState(true);
        }

        // reset global timer
        timer = cooldownTime;

        // do not trigger event if causing network object is not owned by me
        NetworkObject comp = other.gameObject.transform.parent?.GetComponent<NetworkObject>();
        // Colliders whose parent has no NetworkObject count as local and always trigger.
        if (comp != null && !comp.IsOwnedByMe())
        {
            return;
        }

        rayCollider = other;

        isActive = true;
        //is toggle stays until explicit reset with ResetButton()

        buttonDown.Invoke();
    }

    private void OnTriggerExit(Collider other)
    {
        rayCollider = null;
        buttonUp.Invoke();

        // Toggles stay active after exit until ResetButton is called.
        if (!isToggle)
        {
            ResetButton();
        }
    }

    private void OnTriggerStay(Collider other)
    {
        buttonHold.Invoke();
    }

    /// <summary>
    /// Resets the button (not for toggles).
    /// </summary>
    public void ResetButton()
    {
        isActive = false;
        buttonReset.Invoke();
    }
}
