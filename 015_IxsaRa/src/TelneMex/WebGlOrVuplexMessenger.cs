/*
 * Exchanges string messages between Unity and a page in a Vuplex web view. Awake sets global web
 * view options, and Start creates the view and loads webAudioUrl. After the load finishes and one
 * more second passes, SignalReady marks the messenger ready, sends the queued messages in their
 * original order and raises ready. Messages from the page go to messageReceiver, and the view is
 * disposed on application quit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;

using Vuplex.WebView;
using System.Threading.Tasks;

namespace TelneMex
{
/// <summary>
/// Messenger that exchanges messages with a web page hosted in a Vuplex web view.
/// </summary>
public class WebGlOrVuplexMessenger : WebViewMessenger
{
    private IWebView webView;

    private List<string> bufferedMessages = new List<string>();
    public override void SendMessageToWeb(string message, bool buffer = true)
    {
        // Before ready, a message is queued when buffer is true and dropped otherwise. After
        // ready, it is posted directly.
        if (!isReady)
        {
            if (buffer) {
                bufferedMessages.Add(message);                
            }    

            return;
        }
        if (webView == null)
        {
            return;
        }

        webView.PostMessage(message);
    }


    private void HandleWebViewMessage(object sender, EventArgs<string> eventArgs)
    {
        if (eventArgs == null) {
            Debug.LogWarning("HandleWebViewMessage: Received null message");
            return;
        }
        var message = eventArgs.Value;    

        if(messageReceiver == null) {
            Debug.Log("Vuplex MessageReceiver received message, but handler is null: " + message);
            return;
        }

        messageReceiver.Invoke(message);
    }

    protected override async void Awake()
    {
        base.Awake();
		// Stored web data is cleared at every startup, before any view is created.
		Vuplex.WebView.Web.ClearAllData();
        Vuplex.WebView.Web.SetUserAgent(false);
        Vuplex.WebView.Web.SetAutoplayEnabled(true); // https://developer.vuplex.com/webview/Web#SetAutoplayEnabled
        Vuplex.WebView.Web.SetCameraAndMicrophoneEnabled(true);
		if (Debug.isDebugBuild)
		{
			Vuplex.WebView.Web.EnableRemoteDebugging();
		}
    }

    public string webAudioUrl = "https://webaudio.example/webaudio-resources/inapp.html";

    /// <summary>
    /// Reloads the web audio page.
    /// </summary>
    public override async void Reload()
    {
        if (webView == null)
        {
            return;        
        }

        webView.LoadUrl(webAudioUrl);

    }

	private async void Start() {

			await Init();

	}

    /// <summary>
    /// This gets called when application restarts/closes, not when the script/object is destroyed.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (webView == null) {
            return;
        }
        // Setting the field to null afterwards turns later sends and reloads into no-ops.
        webView.Dispose();
        webView = null;
    }

    private System.Collections.IEnumerator WaitThenReady() 
    {
        const int seconds = 1;
        yield return new WaitForSeconds(seconds);
        SignalReady();
    }

    private void SignalReady()
    {
        // isReady is set before flushing so that each queued message is posted instead of being
        // queued again.
        isReady = true;
        for (int i = 0; i < bufferedMessages.Count; i++)
        {
            SendMessageToWeb(bufferedMessages[i], false);
        }
        bufferedMessages.Clear();
    
        ready.Invoke();

    }

    private async Task<bool> Init()
    {
        // An existing view returns false with no changes, so a second call never creates another
        // view.
        if (webView != null)
        {
            return false;
        }

        webView = Vuplex.WebView.Web.CreateWebView();

        // The handler is attached before the page loads, so messages the page emits while loading
        // still reach messageReceiver.
        webView.MessageEmitted += HandleWebViewMessage;

        await webView.Init(width: 900, height: 900);
        webView.LoadUrl(webAudioUrl);
        await webView.WaitForNextPageLoadToFinish();
        StartCoroutine(WaitThenReady());

        return true;
    }

}
}
