/*
 * Tests three utilities: Cryptography and CreateAuthString for credentials, UDPTransformSender for
 * streaming a camera pose as JSON over UDP to a loopback listener, and LinkTransform for copying a
 * lead object's transform to a follower each frame through callbacks. The frame-driven tests reset
 * the Player before and after, so components created here do not run on into other tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxsaRa.Utility;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class UtilityTests
    {
        [Fact]
        public void CredentialsEncryptAndDecryptAndBasicAuthIsLatin1()
        {
            var crypto = new Cryptography { hash = "a test key" };
            string secret = crypto.Encrypt("tester@example.org");
            Assert.NotEqual("tester@example.org", secret);
            Assert.Equal("tester@example.org", crypto.Decrypt(secret));
            // The same plain text under another key gives a different cipher text, so the key
            // takes part in the encryption.
            Assert.NotEqual(secret, new Cryptography { hash = "another key" }.Encrypt("tester@example.org"));
            // The fixed expected header pins the byte encoding of the non-ASCII user name, which
            // the test name gives as Latin-1.
            Assert.Equal("Basic dXPpcjpwdw==", CreateAuthString.CreateString("us\u00e9r", "pw"));
        }

        [Fact]
        public void CameraPoseIsSentOverUdpOnlyWhenItChanges()
        {
            Player.Reset();
            // Port 0 lets the system pick a free port, and the receive timeout keeps Receive from
            // blocking the test if nothing arrives.
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Client.ReceiveTimeout = 2000;
            var camera = new GameObject("Camera");
            UDPTransformSender.Init(camera, "127.0.0.1", ((IPEndPoint)listener.Client.LocalEndPoint).Port);
            Player.Step(0.02f);
            // A camera that has not moved sends nothing on the first step.
            Assert.Equal(0, listener.Available);

            camera.transform.position = new Vector3(1, 2, 3);
            Player.Step(0.02f);
            IPEndPoint from = null;
            string json = Encoding.UTF8.GetString(listener.Receive(ref from));
            Assert.Equal("{\"pos\":[1.0,2.0,3.0],\"rot\":[0.0,0.0,0.0,1.0]}", json);
            Player.Step(0.02f);
            // The short sleep gives any datagram from the unchanged third step time to arrive
            // before Available is checked.
            System.Threading.Thread.Sleep(50);
            Assert.Equal(0, listener.Available);
            Player.Reset();
        }
        [Fact]
        public void LinkedObjectFollowsItsLeadEachFrameUntilTheLeadIsGone()
        {
            Player.Reset();
            new GameObject("Links").AddComponent<LinkTransformManager>();
            var lead = new GameObject("Lead");
            var follower = new GameObject("Follower").transform;
            var link = new LinkTransform(lead, p => follower.position = p, r => follower.rotation = r, sc => follower.localScale = Vector3.one * sc);
            // Rotation linking is off, so the follower keeps the identity rotation while the
            // position and the uniform scale factor 2 are copied.
            link.EnableRotLink(false);
            lead.transform.position = new Vector3(1, 2, 3);
            lead.transform.rotation = Quaternion.Euler(0, 90, 0);
            lead.transform.localScale = Vector3.one * 2;
            Player.Step(0.02f);
            Assert.Equal(new Vector3(1, 2, 3), follower.position);
            Assert.Equal(Quaternion.identity, follower.rotation);
            Assert.Equal(Vector3.one * 2, follower.localScale);

            Object.Destroy(lead);
            Player.Step(0.02f);
            Player.Step(0.02f); // the link is dropped, nothing more is set
            Assert.Equal(new Vector3(1, 2, 3), follower.position);
            Player.Reset();
        }
    }
}
