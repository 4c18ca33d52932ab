using UnityEngine;
using TelneMex;
using IxsaRa.Core;
using IxsaRa.People;

/// <summary>
/// Networked light whose on/off state is shared through the "on" property and whose yaw follows the
/// local head.
/// </summary>
public class DynamicDirectionalLight : NetworkObject
{
    public IxsaRa.People.Avatar avatar;

    //light to switch in this Game Object
    public Light lightToControl;

    /// <summary>
    /// The property is added before base.Awake so it exists when the network object registers;
    /// lightToControl must already be assigned here.
    /// </summary>
    protected override void Awake()
    {
        //create network property to track the enabled state of the light
        AddProperty("on", new NetworkProperty<bool>((v) => {
            //update enabled state of the light
            lightToControl.enabled = v;
        }, lightToControl.enabled
        ));

        base.Awake();
    }

    protected void Update()
    {
        if (avatar == null)
        {
            if (AvatarManager.instance != null)
            {
                avatar = AvatarManager.instance.GetLocalAvatar();
            }

            if (avatar == null)
                return;
        }

        Vector3 euler = transform.eulerAngles;
        // Yaw is head yaw minus 30 degrees, e.g. head at 90 gives 60; pitch and roll keep their
        // scene values.
        euler.y = avatar.GetHeadGO().transform.eulerAngles.y - 30f;
        transform.eulerAngles = euler;
    }

}
