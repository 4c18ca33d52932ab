using IxsaRa.Core;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.TelneMex;
using TelneMex;
using UnityEngine;
using Vuplex.WebView;
using Xunit;

namespace IxsaRa.Tests.AppMZ
{
    /// <summary>Networked content loaders in a room (room server on loopback).</summary>
    [Collection("Engine")]
    public class RoomContentTests : NetTest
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

        [Fact]
        public void StageDirectionForTheLocalUserSetsRoleAndAvatarOthersRemoveThemselves()
        {
            new GameObject("UserManager").AddComponent<UserManager>();
            UserManager.instance.GetLocalUser().SetUserAlias("anna");
            Connect("NetworkConnection");
            StageDirection Direction(string alias)
            {
                GameObject go = SceneFields.InactiveRoot("Direction-" + alias);
                var d = go.AddComponent<StageDirection>();
                d.networkName = go.name;
                d.registrationMode = NetworkRegistrationMode.FromLocal;
                d.initialUserAlias = alias;
                d.initialRole = "Observer";
                d.initialAvatarAssetPath = "Avatars/Robot";
                go.SetActive(true);
                return d;
            }
            StageDirection mine = Direction("anna"), other = Direction("bob");
            Assert.True(Pump(() => mine.IsReady() && other.IsReady()));
            Assert.Equal("Observer", UserManager.instance.GetLocalUser().GetUserRole());
            Assert.Equal("Avatars/Robot", UserManager.instance.GetLocalUser().GetAvatarType());
            Assert.True(Pump(() => other == null, 100));
            Assert.True(mine != null);
        }
    }
}
