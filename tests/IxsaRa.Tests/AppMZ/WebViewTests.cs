using IxsaRa.Core;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.TelneMex;
using TelneMex;
using UnityEngine;
using Vuplex.WebView;
using Xunit;

namespace IxsaRa.Tests.AppMZ
{
    /// <summary>A shared web page in a room (room server on loopback).</summary>
    [Collection("Engine")]
    public class WebViewTests : NetTest
    {
        [Fact]
        public void WebViewLoadsTheSharedUrlWithTheLocalUsersNameAndRole()
        {
            new GameObject("UserManager").AddComponent<UserManager>();
            UserManager.instance.GetLocalUser().SetUserAlias("anna");
            UserManager.instance.GetLocalUser().SetUserRole("Trainer");

            Connect("NetworkConnection");
            GameObject root = SceneFields.InactiveRoot("WebPanel");
            root.AddComponent<WebView>();
            var prefab = root.Child("Canvas").AddComponent<CanvasWebViewPrefab>();
            var holder = root.AddComponent<NetworkBehaviourCollection>();
            holder.networkName = "WebPanel";
            holder.registrationMode = NetworkRegistrationMode.FromLocal;
            root.SetActive(true);
            Assert.True(Pump(() => holder.IsReady()));

            holder.SetPropertyValueFromString("url", "http://127.0.0.1/board?u=$USERNAME$&r=$ROLE$");
            Frames(3);
            Assert.Equal("http://127.0.0.1/board?u=anna&r=Trainer", ((StandInWebView)prefab.WebView).Url);
        }

    }
}
