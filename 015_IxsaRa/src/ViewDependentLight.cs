/*
 * Each frame turns this object to the local avatar's head yaw minus 30 degrees, keeping pitch and
 * roll; a head yaw of 90 gives 60.
 */
using UnityEngine;
using TelneMex;
using IxsaRa.Core;
using IxsaRa.People;

public class ViewDependentLight : MonoBehaviour
{
    public IxsaRa.People.Avatar avatar;

    //light to switch in this Game Object
    public Light lightToControl;

    protected void Update()
    {
        // Avatar and Light are looked up again every frame until found, so either may appear
        // later.
        if (avatar == null && AvatarManager.instance != null)
        {
            avatar = AvatarManager.instance.GetLocalAvatar();
        }
        if (lightToControl == null)
        {
            lightToControl = GetComponent<Light>();
        }

        if (lightToControl == null)
            return;

        if (avatar == null)
            return;

        Vector3 euler = transform.eulerAngles;
        euler.y = avatar.GetHeadGO().transform.eulerAngles.y - 30f;
        transform.eulerAngles = euler;
    }

}
