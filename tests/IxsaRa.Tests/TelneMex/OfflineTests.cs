using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class OfflineTests : IDisposable
    {
        public OfflineTests() { Player.Reset(); Fixture.ClearFixtures(); }
        public void Dispose() => Player.Reset();

        static T RoundTrip<T>(T value)
        {
            var writer = new NetworkWriter();
            Serializers.GetSerializer<T>().write(writer, value);
            var reader = new NetworkReader(new ArraySegment<byte>(writer.ToArray()));
            T back = Serializers.GetSerializer<T>().read(reader);
            Assert.Equal(0, reader.Remaining);
            return back;
        }

        [Fact]
        public void ValuesRoundTripInBinaryTextAndJson()
        {
            Assert.Equal(new List<int> { 3, -4 }, RoundTrip(new List<int> { 3, -4 }));
            Assert.Equal(PeerStatus.IceClosed, RoundTrip(PeerStatus.IceClosed));
            Assert.Equal(new Vector3(1.5f, -2, 3), RoundTrip(new Vector3(1.5f, -2, 3)));
            Assert.Equal((Color)new Color32(255, 128, 0, 255), RoundTrip((Color)new Color32(255, 128, 0, 255)));
            Assert.Equal(new Range<float>(0.5f, 2), RoundTrip(new Range<float>(0.5f, 2)));
            Assert.Equal(PeerStatus.Self, RoundTrip(new List<PeerStatusKVP> { new PeerStatusKVP(7, PeerStatus.Self) })[0].status);
            Assert.Equal("", RoundTrip<string>(null));

            Assert.Equal("\u001f1\u001f2", Serializers.GetSerializer<List<int>>().ToString(new List<int> { 1, 2 }));
            Assert.Equal(new List<int> { 1, 2 }, Serializers.GetSerializer<List<int>>().FromString("\u001f1\u001f2"));
            Assert.Equal("FF8000FF", Serializers.GetSerializer<Color>().ToString((Color)new Color32(255, 128, 0, 255)));
            Assert.Equal("8", Serializers.GetSerializer<PeerStatus>().ToString(PeerStatus.Unknown));
            Assert.Throws<ArgumentException>(() => Serializers.GetSerializer<PeerStatus>().FromString("6"));

            Assert.Equal("[0.5,2.0]", Serializers.GetSerializer<Range<float>>().ToJson(new Range<float>(0.5f, 2)).ToString(Formatting.None));
            Assert.Equal(new Range<float>(1, 3), Serializers.GetSerializer<Range<float>>().FromString("[1, 3]"));
            Assert.Throws<JsonSerializationException>(() => Serializers.GetSerializer<Range<float>>().FromString("[1]"));
            Assert.True(new Range<float>(1, 3).Contains(3) && !new Range<float>(1, 3).Contains(3.01f));
            JToken rotation = JToken.FromObject(Quaternion.Euler(0, 90, 0), JsonSerializer.Create(JsonSerializationSettings.jsonSettings));
            Assert.Equal(90f, (float)rotation["y"], 3);
            Assert.Equal("{\"x\":1.0,\"y\":2.0,\"z\":3.0}", JsonConvert.SerializeObject(new Vector3(1, 2, 3), new Vector3Converter()));
        }

        [Fact]
        public void QuaternionsAndVectorsAreQuantizedWithinTheirPrecision()
        {
            var q = Quaternion.Euler(10, 200, -35);
            Assert.True(Quaternion.Angle(q, Compression.DecompressQuaternion(Compression.CompressQuaternion(q))) < 0.2f);
            Compression.ScaleToLong(new Vector3(1.2346f, -0.0004f, 7), 0.001f, out Vector3Long quantized);
            Assert.Equal(new Vector3Long(1235, 0, 7000), quantized);
            // A delta has the shape of an absolute vector, so a reader that skips records stays aligned.
            var writer = new NetworkWriter();
            DeltaCompression.Compress(writer, new Vector3Long(1000, 5, 5), quantized);
            writer.WriteByte(42);
            var reader = new NetworkReader(new ArraySegment<byte>(writer.ToArray()));
            reader.ReadVector3Long();
            Assert.Equal(42, reader.ReadByte());
            Assert.Throws<System.IO.EndOfStreamException>(() => reader.ReadUInt());
        }

        [Fact]
        public void FixturesAreFoundByNameAlsoWhenReferencedBeforeTheyExist()
        {
            NetworkObject found = null;
            Fixture.Reference<NetworkObject>("door-1", o => found = o);
            Assert.Contains("door-1", Fixture.GetUnresolvedReferences());

            // An offline object (LocalOnly: NullNetworkConnection) gets its uid like a loaded one.
            var door = NetworkObject.AddNetworkObjectComponent<NetworkObject>(new GameObject("Door"), NetworkRegistrationMode.LocalOnly, PersistenceLevel.Scene, "Door");
            Player.Step(0.02f);
            door.uid.Set("door-1");
            Assert.Same(door, found);
            Assert.Equal("door-1", door.gameObject.name);
            Assert.Same(door, Fixture.Lookup<NetworkObject>("door-1"));
            Assert.Empty(Fixture.GetUnresolvedReferences());

            var lamp = new GameObject("Lamp").AddComponent<Fixture>();
            IFixture lampFound = null;
            Fixture.Reference("Lamp", f => lampFound = f);
            Assert.Null(lampFound);
            Player.Step(0.02f);
            Assert.Same(lamp, lampFound);
            // A second fixture under a taken name is refused; the first one stays.
            var other = new GameObject("Lamp").AddComponent<Fixture>();
            Player.Step(0.02f);
            Assert.Same(lamp, Fixture.Lookup("Lamp"));
        }

        [Fact]
        public void EnumValuesAreReadBackFromTheJsonTheyAreWrittenAs()
        {
            var serializer = Serializers.GetSerializer<PeerStatus>();
            Assert.Equal(PeerStatus.IceClosed, serializer.FromJson(serializer.ToJson(PeerStatus.IceClosed)));
        }
    }
}
