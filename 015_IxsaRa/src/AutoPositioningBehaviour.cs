/*
 * Places a networked object once its network properties are ready, according to a synced
 * positioning mode. Register adds three properties and defers Open until the object is ready. Open
 * first hides the object if the local user's role fails the role filter, then either copies the
 * stored local transform or places the object in front of the user.
 */
using TelneMex;
using IxsaRa.Core;
using IxsaRa.UISlots;

public class AutoPositioningBehaviour : NetworkBehaviour
{
    public enum PositioningMode
    {
        Off,
        Transform,
        ForUser
    }


    protected NetworkProperty<PositioningMode> mode;
    protected NetworkProperty<SimpleTransform> initialTransform;
    protected NetworkProperty<string> roleFilter;

    public override void Register(NetworkObject networkObject)
    {
        // The change callbacks do nothing, so changes to these values after Open has run have no
        // effect; Off is the default mode.
        mode = new NetworkProperty<PositioningMode>(_m => { }, PositioningMode.Off);
        networkObject.AddProperty("positioningMode", mode);

        initialTransform = new NetworkProperty<SimpleTransform>(_t => { });
        networkObject.AddProperty("initialTransform", initialTransform);

        roleFilter = new NetworkProperty<string>(s => { });
        networkObject.AddProperty("roleFilter", roleFilter);

        networkObject.WhenReady(Open);
    }

    protected void Open()
    {
        var _mode = mode.Get();
        var _initialTransform = initialTransform.Get();

        var role = UserManager.instance.GetLocalUser().GetUserRole();

        var _roleFilter = roleFilter.Get();
        // The filter is a substring test on one string: filter "Admin,Guest" with role "Guest"
        // passes. An empty or null filter lets every role through.
        if (!string.IsNullOrEmpty(_roleFilter) && !_roleFilter.Contains(role))
        {
            UnityEngine.Debug.Log("Autopositioning: user role " + role + " not in filter '" + _roleFilter + "'");
            gameObject.SetActive(false);
            return;
        }


        // Off matches no case, so the transform is left as it is.
        switch (_mode)
        {
            case PositioningMode.Transform:
                if (_initialTransform == null)
                {
                    UnityEngine.Debug.LogWarning("Autoposition mode 'Transform', but no initialTransform set.");
                    return;
                }

                transform.localPosition = _initialTransform.position;
                transform.localRotation = _initialTransform.rotation;
                transform.localScale = _initialTransform.scale;
                break;

            case PositioningMode.ForUser:
                PositionForUser();
                break;
        }
    }

    private void PositionForUser()
    {
        FollowView followView = GetComponent<FollowView>();
        if (followView)
        {
            followView.enabled = true;
        }
        else
        {
            var cam = UnityEngine.Camera.main;

            // With a camera scale of 1, the object lands 2 units along the view direction and
            // takes the camera's rotation and scale.
            UnityEngine.Vector3 position = cam.transform.position + cam.transform.forward * 2 * cam.transform.lossyScale.x;
            UnityEngine.Quaternion rotation = cam.transform.rotation;
            UnityEngine.Vector3 scale = cam.transform.lossyScale;

            gameObject.transform.position = position;
            gameObject.transform.rotation = rotation;
            gameObject.transform.localScale = scale;
            UnityEngine.Debug.Log("WebView has no FollowView component.");
        }
    }
}
