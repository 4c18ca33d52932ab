/*
 * Loads a synced URL into a child browser view, replacing the $USERNAME$ and $ROLE$ placeholders
 * with the local user's alias and role.
 */
using UnityEngine;
using TMPro;
using System;
using TelneMex;
using Vuplex.WebView;
using IxsaRa.Core;
using IxsaRa.Utility;

public class WebView : NetworkBehaviour
{
    NetworkProperty<string> url;

    CanvasWebViewPrefab webView;

    bool initialized = false;

    public override void Register(NetworkObject _networkObject)
    {
        // ApplyUrl runs on each url change but does nothing until Initialize has finished.
        // Initialize then loads whatever url holds at that point, so earlier changes are not lost.
        _networkObject.AddProperty("url", url = new NetworkProperty<string>(ApplyUrl));
        _networkObject.WhenReady(Initialize);
    }

    protected async void Initialize()
    {
        webView = GetComponentInChildren<CanvasWebViewPrefab>();

        await webView.WaitUntilInitialized();
        initialized = true;

        if (string.IsNullOrEmpty(url.Get()))
        {
            return;
        }

        string _url = processUrl(url.Get());

        webView.WebView.LoadUrl(_url);
    }

    protected string processUrl(string _url)
    {
        // replace with customuser info
        string userRole = UserManager.instance.GetLocalUser().GetUserRole();
        string userName = UserManager.instance.GetLocalUser().GetUserAlias();

        // With role "Admin", "page?r=$ROLE$" becomes "page?r=Admin".
        _url = _url.Replace("$USERNAME$", userName)
                .Replace("$ROLE$", userRole);
        Debug.Log("LOAD URL " + _url);

        return _url;
    }

    protected void ApplyUrl(string _url)
    {
        if (!initialized)
        {
            return;
        }
        
        webView.WebView.LoadUrl(processUrl(_url));
    }
}
