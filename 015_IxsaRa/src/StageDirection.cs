/*
 * A networked object carrying a user alias, an avatar asset path, a role and a reset-tracking
 * flag. Once its network state is ready, the values are applied to the local user when the alias
 * matches that user; on any other client the object takes ownership and destroys itself after a
 * second. The properties' change callbacks do nothing, so values take effect only through the
 * single WhenReady call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using TelneMex;
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.UI;
using IxsaRa.ViewingSetupModule;


public class StageDirection : NetworkObject
{
    private NetworkProperty<string> p_userAlias;
    private NetworkProperty<string> p_avatarAssetPath;
    private NetworkProperty<string> p_role;
    private NetworkProperty<bool> resetTracking;

    public string initialUserAlias;
    public string initialAvatarAssetPath;
    public string initialRole;

    protected override void Awake()
    {
        // Initial values come from the inspector fields; the empty callbacks mean later network
        // changes trigger nothing here.
        AddProperty("userAlias", p_userAlias = new NetworkProperty<string>(v => { }, initialUserAlias));
        AddProperty("avatarAssetPath", p_avatarAssetPath = new NetworkProperty<string>(v => { }, initialAvatarAssetPath));
        AddProperty("role", p_role = new NetworkProperty<string>(v => { }, initialRole));
        // The reset flag has no inspector field and starts false, so tracking restarts only if the
        // networked value is true when Apply runs.
        AddProperty("resetTracking", resetTracking = new NetworkProperty<bool>(v => { }, false));

        // The properties are added before base.Awake runs.
        base.Awake();

        WhenReady(() =>
        {
            Apply(p_userAlias.Get(), p_avatarAssetPath.Get(), p_role.Get());
        });
    }

    protected void Apply(string userAlias, string avatarAssetPath, string role)
    {
        User overriddenUser = UserManager.instance.GetLocalUser();

        // Only the client whose local alias equals the stored alias is changed; an empty avatar
        // path or role leaves that setting as it is.
        if (userAlias == overriddenUser.GetUserAlias())
        {
            if (!String.IsNullOrEmpty(avatarAssetPath)) {
                Debug.Log("StageDirection - Apply Avatar: " + avatarAssetPath);
                overriddenUser.SetAvatarType(avatarAssetPath);
            }

            if (!String.IsNullOrEmpty(role))
            {
                Debug.Log("StageDirection - Apply Role: " + role);
                overriddenUser.SetUserRole(role);
            }

            if (resetTracking.Get()) {
                Debug.Log("StageDirection - Reset Tracking");
                AvatarManager.instance.RestartTracking();
            }
        } else {
            // Any other client removes the object through WaitAndDelete.
            StartCoroutine(WaitAndDelete());
        }
    }

    /// <summary>
    /// Waits one second, takes network ownership, then destroys the whole GameObject.
    /// </summary>
    IEnumerator WaitAndDelete(){
        yield return new WaitForSeconds(1);
        TakeOwnership();
        Destroy(this.gameObject);
    }
}
