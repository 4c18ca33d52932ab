/*
 * Runs a full app start with a start URL and checks how DeepLinkingManager parses the link and
 * when it acts on it. While the app is still on its way to the lobby, the parsed link is kept.
 * Once the lobby is reached, a room titled "DeepLink Room" opens on the linked scene. Later links
 * take effect at once. Those without a scene are ignored, and values that cannot be parsed fall
 * back to defaults.
 */
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    [Collection("Engine")]
    public class DeepLinkTests
    {
        [Fact]
        public void AStartLinkOpensItsSceneOnceTheLobbyIsReachedAndBadValuesFallBackToDefaults()
        {
            using var host = new AppStartHost();
            try
            {
                // The URL must be set before Build so that start-up reads it.
                Application.absoluteURL = "ixsara://open/?scene=" + AppStartHost.HallId + "&pos=1.5,2,-3&rot=0,90,0&scale=2&voice=true&token=t0k";
                var s = host.Build();
                var link = DeepLinkingManager.Instance;
                Assert.Equal((AppStartHost.HallId, new Vector3(1.5f, 2, -3), new Vector3(0, 90, 0), 2f, true, true, "t0k"),
                    (link.sceneId, link.position, link.rotation, link.scale, link.havePose, link.enableVoice, link.authToken));
                Assert.True(link.deepLinkAutostartPendingFlag); // before the lobby: kept for it

                // host.Until waits for the scene-loaded signal from the automatic room creation.
                Assert.True(host.Until(host.SceneLoaded)); // the lobby opens a new room on the linked scene
                Assert.Equal(AppStartHost.HallId, s.SceneManager.GetActiveSceneID());
                Assert.Equal("DeepLink Room", s.RoomManager.GetActiveRoomDescription().title);
                Assert.False(link.deepLinkAutostartPendingFlag);
                Application.ActivateDeepLink("ixsara://open/?pos=9,9,9"); // neither room nor scene: ignored
                Assert.Equal(new Vector3(1.5f, 2, -3), link.position);
                Application.ActivateDeepLink("ixsara://open/?scene=" + AppStartHost.HallId + "&pos=1,x,3&rot=1,2&scale=big");
                // pos=1,x,3 has a non-numeric part and rot=1,2 has only two parts, so both become
                // zero. scale=big becomes 1, and voice is absent, so it is false.
                Assert.Equal((Vector3.zero, Vector3.zero, 1f, true, false), (link.position, link.rotation, link.scale, link.havePose, link.enableVoice));
                Assert.False(link.deepLinkAutostartPendingFlag); // in a scene the link applies at once (same scene: it stays)
                Assert.Equal(AppStartHost.HallId, s.SceneManager.GetActiveSceneID());
            }
            finally { Application.absoluteURL = ""; }
        }
    }
}
