using System;
using System.Collections.Generic;
using System.Linq;
using IxsaRa.RoomServer;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;

namespace IxsaRa.Tests.TelneMex
{
    /// <summary>A user's Peer as a scene script would extend it: keeps the messages other users send it.</summary>
    public class RecordingPeer : Peer
    {
        public readonly List<string> messages = new List<string>();
        public override void HandleMessage(string message) => messages.Add(message);
    }

    /// <summary>An object that takes blob data (the app has none yet; HandleBlobUpdate is the hook).</summary>
    public class BlobProbe : NetworkObject
    {
        public readonly List<(byte blob, uint offset, byte[] data)> updates = new List<(byte, uint, byte[])>();
        public override void HandleBlobUpdate(byte blobIndex, uint index, uint updateSize, byte[] data) =>
            updates.Add((blobIndex, index, data.Take((int)updateSize).ToArray()));
    }

    /// <summary>An object with one networked property of each kind, added the way 009/015 components add them.</summary>
    public class PropertyProbe : NetworkObject
    {
        public float speed;
        public int shownCount;
        public Material material = new Material((Shader)null);
        public NetworkProperty<int> count;
        public NetworkProperty<List<string>> tags;
        public NetworkAggregateProperty<int> votes;
        public NetworkObjectReferenceProperty target;
        public NetworkColorProperty color;
        public NetworkGameObjectActiveProperty lampOn;
        public NetworkSiblingIndexProperty sibling;

        protected override void Awake()
        {
            material.SetColor("_Color", Color.white);
            AddProperty("count", count = new NetworkProperty<int>(v => shownCount = v, 0));
            AddProperty("tags", tags = new NetworkProperty<List<string>>(v => { }, new List<string>()));
            AddProperty("votes", votes = new NetworkAggregateProperty<int>(v => { }, 0, AggregateType.SUM));
            AddProperty("speed", new NetworkField<float>(this, "speed"));
            AddProperty("color", color = new NetworkColorProperty(material, "_Color"));
            AddProperty("lampOn", lampOn = new NetworkGameObjectActiveProperty(transform.Find("Lamp").gameObject));
            AddProperty("panelSize", new NetworkRectDimension(transform.Find("Panel").gameObject));
            base.Awake();
            // Needs the connection, which NetworkObject.Awake sets.
            AddProperty("target", target = new NetworkObjectReferenceProperty(this));
            AddProperty("sibling", sibling = new NetworkSiblingIndexProperty(this));
        }
    }

    /// <summary>
    /// Two synced child transforms, made after Awake the way NetworkTransformListObject expects: the
    /// owner adds them at Start, a receiver when the first pose arrives (CreateNeccessaryTransforms).
    /// </summary>
    public class Limbs : NetworkTransformListObject
    {
        Transform Limb(uint i) => transform.GetChild((int)i);
        public override Vector3 GetPosition(uint i) => Limb(i).localPosition;
        public override Quaternion GetRotation(uint i) => Limb(i).localRotation;
        public override Vector3 GetScale(uint i) => Limb(i).localScale;
        public override void SetPosition(Vector3 pos, uint i) => Limb(i).localPosition = pos;
        public override void SetRotation(Quaternion rot, uint i) => Limb(i).localRotation = rot;
        public override void SetScale(Vector3 scale, uint i) => Limb(i).localScale = scale;

        protected override void Start()
        {
            if (registrationMode == NetworkRegistrationMode.FromLocal) AddTransforms(2);
            base.Start();
        }
    }

    /// <summary>
    /// A room server on a free loopback port and clients made the way a scene holds them: a GameObject
    /// with a NetworkConnection whose serverAddress points at the server, plus a PrefabList.
    /// </summary>
    public abstract class NetTest : IDisposable
    {
        protected readonly RoomServerHost server;
        protected readonly List<string> log = new List<string>();

        protected NetTest()
        {
            Player.Reset();
            Fixture.ClearFixtures();
            server = RoomServerHost.Start(0);
            Application.logMessageReceived += OnLog;
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            prefabs.AddComponent<PrefabList>().prefabs = new[] { "Cube", "RecordingPeer", "AudioPeer", "BlobProbe", "PropertyProbe", "SharedInterpolationSettings", "Limbs" }
                .Select(n => Resources.Load<GameObject>("TelneMexTests/" + n)).ToList();
            prefabs.SetActive(true);
        }

        void OnLog(string text, string stack, LogType type)
        {
            lock (log) log.Add(text);
        }

        protected bool Logged(string part)
        {
            lock (log) return log.Any(l => l.Contains(part));
        }

        public virtual void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            Player.Reset();
            server.Dispose();
        }

        protected NetworkConnection Connect(string name, float bandwidthMbps = 0.5f)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var connection = go.AddComponent<NetworkConnection>();
            connection.serverAddress = server.Url;
            connection.bandwidthLimitMbps = bandwidthMbps;
            go.SetActive(true);
            bool ready = false;
            connection.WhenReady(() => ready = true);
            if (!Pump(() => ready)) throw new TimeoutException(name + " did not get ready");
            return connection;
        }

        /// <summary>Steps 20 ms frames (with a little real time for the sockets) until the condition holds.</summary>
        protected static bool Pump(Func<bool> until, int frames = 400) => Player.StepUntil(until, 0.02f, frames, 3);

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++) { Player.Step(0.02f); System.Threading.Thread.Sleep(3); }
        }

        /// <summary>Creates a networked object of this client, as a manager script does with AddNetworkObjectComponent.</summary>
        protected static T Spawn<T>(NetworkConnection connection, string prefabName, PersistenceLevel level = PersistenceLevel.Deletable) where T : NetworkObject
        {
            var go = new GameObject(prefabName);
            if (prefabName == "PropertyProbe") { new GameObject("Lamp").transform.SetParent(go.transform); new GameObject("Panel", typeof(RectTransform)).transform.SetParent(go.transform); }
            if (prefabName == "Limbs") { new GameObject("L0").transform.SetParent(go.transform); new GameObject("L1").transform.SetParent(go.transform); }
            var obj = (T)NetworkObject.AddNetworkObjectComponent<T>(go, NetworkRegistrationMode.FromLocal, level, prefabName, connection);
            obj.persistenceLevel = level;
            return obj;
        }

        /// <summary>The other client's copy of an object, once it has arrived.</summary>
        protected static T CopyOn<T>(NetworkConnection connection, NetworkObject original) where T : NetworkObject
        {
            T copy = null;
            Pump(() => original.GetId() != 0 && (copy = connection.GetNetworkObjectById(original.GetId()) as T) != null && copy.IsReady());
            return copy;
        }
    }
}
