/*
 * When the local user's navigation platform enters one of three named church-entrance triggers,
 * this moves the platform to one fixed pose through NavigationInviteManager. No move happens while
 * the platform's world x scale is above 10. Desktop and powerwall viewers get the full rotation;
 * VR and AR browsers get yaw only. Every LateUpdate snaps this object back to its parent's origin
 * and stores the platform position in savPos. Start caches the platform and camera from
 * UserManager, so the local user must exist by then.
 */
using UnityEngine;
using IxsaRa.Core;

public class CollisionResponse : MonoBehaviour
{
    private GameObject navigationPlatformGO;
    private GameObject cameraGO;
    private Vector3 savPos = Vector3.zero;

    // Start is called before the first frame update
    void Start()
    {
        // OnTriggerEnter and LateUpdate dereference this with no null check, so it must resolve
        // here.
        navigationPlatformGO = UserManager.instance.GetLocalUser().GetNavigationPlatform().gameObject;
        cameraGO = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0);
    }

    void OnTriggerEnter(Collider collider)
    {
        // A world scale above 10 returns early, so a platform scaled to 12 passes through the
        // entrances without a transition.
        if(navigationPlatformGO.transform.lossyScale.x > 10)
        {
            return;
        }

        if (collider.gameObject.name == "ChurchEntrance1Trigger" || collider.gameObject.name == "ChurchEntrance2Trigger" || collider.gameObject.name == "ChurchEntrance3Trigger")
        {
            Vector3 destPos = new Vector3(4.648725f, -12.9686f, 33.64697f);

            // The target rotation is pitch 6.155, yaw 223.059 and no roll.
            Quaternion rot = Quaternion.Euler(6.155002f, 223.059f, 0);

            // Desktop and powerwall users keep the full rotation, including the pitch.
            if (UserManager.instance.GetLocalUser().GetDeviceType() == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.desktopViewer ||
                UserManager.instance.GetLocalUser().GetDeviceType() == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.powerwallViewer)
            {
                NavigationInviteManager.instance.ExecuteTransition(destPos, rot, Vector3.one, IxsaRa.Navigation.NavigationPlatform.TransitionType.direct, IxsaRa.Navigation.NavigationPlatform.ReferenceMode.head);
            }
            else if (UserManager.instance.GetLocalUser().GetDeviceType() == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.vrBrowser ||
                     UserManager.instance.GetLocalUser().GetDeviceType() == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.arBrowser)
            {
                // VR and AR users keep only the yaw, giving (0, 223.059, 0), so the platform is
                // not pitched. Any other device type gets no transition at all.
                NavigationInviteManager.instance.ExecuteTransition(destPos, Quaternion.Euler(0, rot.eulerAngles.y, 0), Vector3.one, IxsaRa.Navigation.NavigationPlatform.TransitionType.direct, IxsaRa.Navigation.NavigationPlatform.ReferenceMode.head);
            }
        }
    }

    void OnCollisionEnter(Collision collision)
    {
    }

    void OnCollisionStay(Collision collision)
    {
    }

    void OnCollisionExit(Collision collision)
    {
    }

    void HandleWallCollision(Collision collision)
    {
        Debug.Log("HandleWallCollision " + collision.contactCount);

        if (UserManager.instance.GetLocalUser().GetDeviceType() == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.desktopViewer ||
                UserManager.instance.GetLocalUser().GetDeviceType() == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.powerwallViewer)
        {
            if (navigationPlatformGO != null)
            {
                float scaleFactor = navigationPlatformGO.transform.lossyScale.x;

                return;
            }
        }
    }

    void LateUpdate()
    {
        ResetRigidbody();

        savPos = navigationPlatformGO.transform.position;
    }

    void ResetRigidbody()
    {
        // This runs after physics each frame and puts the object back at its parent's local origin
        // and rotation, so collisions never leave it offset from the platform.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
    }
}
