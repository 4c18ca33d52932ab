/*
 * Builds the fibre tube cable and the intensity pipe in the hall and feeds them readings from a
 * LoopbackSensor. The fibre test first stores a FiberTubeData record in the hall's thing database,
 * lets the cable build its mesh from it, and then checks that sensor values colour the vertex
 * rings from green to red. The intensity tests check how sample values are mapped onto the
 * material's control points and intensities. They also check the indicator's transparency and what
 * happens when the sample count grows.
 */
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The fibre tube and the intensity pipe of the sensor scenes, fed by a loopback sensor. Both scripts name a fixed
    /// sensor address in code; their sensor connection is the scene's own WebSocketConnection, already open to the loopback
    /// sender, so that address is never called.</summary>
    [Collection("Engine")]
    public class FibreSensorTests : UiScene
    {
        /// <summary>
        /// Adds the connection to the object that will carry the sensor script, points it at the
        /// loopback sensor's Url, and waits until both ends report connected.
        /// </summary>
        static WebSocketConnection OpenFeed(GameObject go, LoopbackSensor sensor, AppStartHost host)
        {
            var feed = go.AddComponent<WebSocketConnection>();
            feed.serverAddress = sensor.Url;
            feed.Connect();
            Assert.True(host.Until(() => feed.connected && sensor.Connected));
            return feed;
        }

        /// <summary>
        /// Compares colours by the sum of their absolute red, green and blue differences with a
        /// tolerance of 1e-3; alpha is ignored.
        /// </summary>
        static void Near(Color expected, Color actual) => Assert.True(Mathf.Abs(expected.r - actual.r) + Mathf.Abs(expected.g - actual.g) + Mathf.Abs(expected.b - actual.b) < 1e-3f, expected + " != " + actual);

        [Fact]
        public void FibreTubeIsBuiltFromTheSceneDataAndColouredAlongItsLengthBySensorValues()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            using var sensor = new LoopbackSensor();
            // Things are stored under the hall scene's FiberTubeData path, where the cable looks
            // for its data.
            var things = new ThingDatabase<FiberTubeCable.FiberTubeData>(ApplicationManager.instance.database, "/scenes/" + AppStartHost.HallId + "/things/FiberTubeData/");
            FiberTubeCable.FiberTubeData stored = null;
            // Two control points 2 m apart along x, with 4 sides per ring and the object placed at
            // (1, 0, 0).
            things.Add(new FiberTubeCable.FiberTubeData { fiberCableControlPoints = new[] { Vector3.zero, new Vector3(2, 0, 0) }, position = new Vector3(1, 0, 0), ringSides = 4, segmentCount = 2, interval = 1000 },
                (d, e) => stored = d);
            // The Add callback hands back the stored record; the test waits for it before creating
            // the cable.
            Assert.True(host.Until(() => stored != null));

            var go = new GameObject("FiberTube");
            go.SetActive(false);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.SetActive(true);
            OpenFeed(go, sensor, host);
            // The cable is added only after the feed is open.
            var cable = go.AddComponent<FiberTubeCable>();
            var mesh = go.GetComponent<MeshFilter>().mesh;
            Assert.True(host.Until(() => mesh.vertexCount > 0));
            Assert.Equal(new Vector3(1, 0, 0), go.transform.position);
            Assert.Equal(5, cable.controlPoints.Count); // 2 m cut into spans of at most 0.5 m
            // 5 points × 4 sides = 20 vertices, and 4 spans × 4 sides × 2 triangles × 3 indices =
            // 96 triangle indices.
            Assert.Equal((20, 4 * 4 * 6), (mesh.vertices.Length, mesh.triangles.Length)); // a ring of 4 per point
            // Vertex 5 is the second vertex of the second ring, which sits at x 0.5 and 0.1 from
            // the tube's axis.
            BeltariaTests.Near(new Vector3(0.5f, 0.1f, 0), mesh.vertices[4 + 1]);

            sensor.Send("0,100"); // strain along the fibre: 0 % at the start, 100 % at the end
            // The test waits until the colour of the last vertex has moved away from green.
            Assert.True(host.Until(() => mesh.colors[19] != Color.green));
            Near(Color.green, mesh.colors[0]);
            // Vertex 8 opens ring 2, the middle of rings 0 to 4, so 50 % strain mixes half red and
            // half green.
            Near(new Color(0.5f, 0.5f, 0), mesh.colors[8]); // the ring in the middle
            Near(Color.red, mesh.colors[19]);
        }

        [Fact]
        public void IntensitiesAreNormalisedByTheLastRangeSpreadOverTheControlPointsAndShownAtTheIndicator()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            using var sensor = new LoopbackSensor();
            GameObject Point(string name, float x) { var p = new GameObject(name); p.transform.position = new Vector3(x, 0, 0); return p; }
            var indicator = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The indicator at x 0.9 is nearest to the control point at x 1.
            indicator.transform.position = new Vector3(0.9f, 0, 0);
            var pipe = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            OpenFeed(pipe, sensor, host);
            pipe.SetActive(false);
            var script = pipe.AddComponent<IntensityScript>();
            script.control_point_gameobjects = new[] { Point("Inlet", 0), Point("Bend", 2), Point("Outlet", 3) };
            // One weight per interval for the two intervals, Inlet to Bend and Bend to Outlet.
            script.control_point_weight_per_interval = new[] { 1, 1 };
            script.Indicator = indicator;
            pipe.SetActive(true);
            Frames(1);
            var material = pipe.GetComponent<Renderer>().material;

            sensor.Send("10,20,30,40"); // the first message only sets the range
            Assert.True(host.Until(() => material.GetInt("numberOfControlPoints") == 5));
            // Four samples are laid out over five points, x 0, 1 and 2 for the first interval and
            // 2 and 3 for the second, so the Bend appears twice.
            Assert.Equal(new Vector4[] { new(0, 0, 0, 0), new(1, 0, 0, 0), new(2, 0, 0, 0), new(2, 0, 0, 0), new(3, 0, 0, 0) }, material.GetVectorArray("control_points"));
            sensor.Send("10,20,30,40");
            Assert.True(host.Until(() => material.GetFloatArray("intensities")[0] == 0));
            var values = material.GetFloatArray("intensities");
            // The range from the first message is 10 to 40, so 20 maps to (20 - 10) / 30 = 1/3 and
            // 30 maps to 2/3.
            Assert.Equal(new[] { 0, 1 / 3f, 2 / 3f, 2 / 3f, 1 }, values); // the bend's value is shared by both intervals
            // The indicator's alpha takes the intensity of its nearest control point, the one at x
            // 1, which is 1/3.
            Assert.Equal(1 / 3f, indicator.GetComponent<Renderer>().material.GetColor("_Color").a, 4); // nearest point: 1 m
        }

        [Fact]
        public void AMessageWithMoreSamplesLaysTheControlPointsOutAgain()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            using var sensor = new LoopbackSensor();
            GameObject Point(float x) { var p = new GameObject("Point"); p.transform.position = new Vector3(x, 0, 0); return p; }
            var pipe = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            OpenFeed(pipe, sensor, host);
            pipe.SetActive(false);
            var script = pipe.AddComponent<IntensityScript>();
            script.control_point_gameobjects = new[] { Point(0), Point(2), Point(3) };
            script.control_point_weight_per_interval = new[] { 1, 1 };
            script.Indicator = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            pipe.SetActive(true);
            Frames(1);
            var material = pipe.GetComponent<Renderer>().material;

            sensor.Send("10,20,30,40");
            Assert.True(host.Until(() => material.GetInt("numberOfControlPoints") == 5));
            sensor.Send("10,20,30,40,50,60");
            // Six samples give seven control points, and the intensities array grows to match.
            Assert.True(host.Until(() => material.GetInt("numberOfControlPoints") == 7));
            Assert.Equal(7, material.GetFloatArray("intensities").Length);
        }
    }
}
