using System.Linq;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;
using Vuplex.WebView;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class VoiceTests : NetTest
    {
        const string PageUrl = "http://127.0.0.1/webaudio-resources/inapp.html";

        static WebGlOrVuplexMessenger AddMessenger()
        {
            var go = new GameObject("WebAudio");
            // The object starts inactive so that webAudioUrl is set before the component's
            // activation callbacks run, which Unity defers until SetActive(true).
            go.SetActive(false);
            var messenger = go.AddComponent<WebGlOrVuplexMessenger>();
            messenger.webAudioUrl = PageUrl;
            go.SetActive(true);
            return messenger;
        }

        [Fact]
        public void MessengerBuffersUntilThePageIsReadyAndRelaysBothWays()
        {
            var messenger = AddMessenger();
            // Both sends happen before the page is ready; only "first" reaches the page later, so
            // a message sent with false is dropped rather than buffered.
            WebViewMessenger.Instance.SendMessageToWeb("first");
            messenger.SendMessageToWeb("not kept", false);
            string received = null;
            messenger.SetMessageReceiver(m => received = m);
            bool ready = false;
            messenger.WhenReady(() => ready = true);
            Assert.True(Player.StepUntil(() => ready, 0.02f, 200, 0));

            StandInWebView page = Web.LastCreated;
            Assert.Equal(PageUrl, page.Url);
            Assert.Equal(new[] { "first" }, page.PostedMessages);
            // Once the page is ready, a send goes out at once and lands as the latest posted
            // message.
            messenger.SendMessageToWeb("second", false);
            Assert.Equal("second", page.PostedMessages.Last());
            page.EmitMessage("hello");
            Assert.Equal("hello", received);
            // Reload loads the same page again, which makes two loads in all.
            messenger.Reload();
            Assert.Equal(2, page.LoadCount);
        }

        [Fact]
        public void VoiceManagerBridgesSettingsDevicesActivityAndPeersToThePage()
        {
            // The preferences are set before the AudioPeer spawns so that the local settings it
            // sends to the page carry this device and mute state.
            PlayerPrefs.SetString("Voice.device", "USB Mic");
            PlayerPrefs.SetInt("Voice.mute", 1);
            NetworkConnection a = Connect("A"), b = Connect("B");
            var messenger = AddMessenger();
            VoiceManager voice = VoiceManager.instance;
            Assert.True(Pump(() => messenger.isReady));
            StandInWebView page = Web.LastCreated;
            Assert.Contains(page.PostedMessages, m => m.Contains("\"type\":\"queryDevices\""));

            var mine = Spawn<AudioPeer>(a, "AudioPeer");
            Assert.True(Pump(() => page.PostedMessages.Any(m => m.Contains("localAudioSettings") && m.Contains("\"device\":\"USB Mic\"") && m.Contains("\"mute\":true"))));
            Assert.True(mine.settings.Get().mute);

            // The inner message is itself escaped JSON; of the two listed devices, only "USB Mic"
            // ends up in deviceNames, so the "default" entry is left out.
            page.EmitMessage("{\"type\":\"devices\",\"message\":\"{\\\"list\\\":[{\\\"name\\\":\\\"default\\\"},{\\\"name\\\":\\\"USB Mic\\\"}]}\"}");
            Assert.Equal(new[] { "USB Mic" }, voice.deviceNames);
            // A vad message of "true" sets voice activity on the local user's AudioPeer.
            page.EmitMessage("{\"type\":\"vad\",\"message\":\"true\"}");
            Assert.True(mine.audioActivity.Get());
            voice.SetSpeakGroup("team");
            Assert.Equal("team", PlayerPrefs.GetString("Voice.speakGroup"));

            // The other user's AudioPeer asks the page for a connection; signalling goes over the room server.
            var theirs = Spawn<AudioPeer>(b, "AudioPeer");
            // Connection ids serve as peer ids: addPeer names B's peer as peerId and A's own id as
            // myId.
            ushort aId = a.GetId(), bId = b.GetId();
            Assert.True(Pump(() => page.PostedMessages.Any(m => m.Contains("\"type\":\"addPeer\",\"peerId\":" + bId + ",\"myId\":" + aId))));
            // Settings a user publishes reach the page through that user's AudioPeer on the other client
            // (this process has one VoiceManager for both clients, so B's peer is "local" now too).
            Assert.True(Pump(() => page.PostedMessages.Any(m => m.Contains("peerAudioSettings") && m.Contains("\"peerId\":" + aId) && m.Contains("\"mute\":true"))));
            // The page's offer to B goes over the room server, and because both clients share this
            // page it comes back as a message from A with myId -1.
            page.EmitMessage("{\"type\":\"message\",\"peerId\":" + bId + ",\"message\":\"offer-sdp\"}");
            Assert.True(Pump(() => page.PostedMessages.Any(m => m.Contains("\"type\":\"message\",\"peerId\":" + aId + ",\"myId\":-1,\"message\":\"offer-sdp\""))));
            // A status of "2" for B's peer sets that peer's status to IceConnected.
            page.EmitMessage("{\"type\":\"status\",\"peerId\":" + bId + ",\"message\":\"2\"}");
            Assert.Equal(PeerStatus.IceConnected, ((Peer)a.GetNetworkObjectById(theirs.GetId())).status);

            // Destroying B's connection object ends B's client, and the page is told to remove
            // that peer.
            Object.Destroy(b.gameObject);
            Assert.True(Pump(() => page.PostedMessages.Any(m => m.Contains("\"type\":\"removePeer\",\"peerId\":" + bId))));
        }
    }
}
