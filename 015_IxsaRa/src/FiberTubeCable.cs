using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System;
using IxsaRa.Core;
using IxsaRa.Database;
using Newtonsoft.Json;
using System.Globalization;

/// <summary>
/// Builds a tube mesh along controlPoints, with one ring of ringSides vertices per point, and
/// recolors the rings from a streamed list of values.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class FiberTubeCable : MonoBehaviour
{
    // Adds the control points so the lines can dynamically interchange color between green-yellow-red
    [System.Serializable]
    public class FiberTubeData
    {
        /// <summary>
        /// Points are in the cable's local space; the transform below places, rotates and scales
        /// them.
        /// </summary>
        public Vector3[] fiberCableControlPoints;
        public Vector3 position = Vector3.zero;
        public Vector3 rotation = Vector3.zero; // Euler angles in degrees
        public Vector3 scale = Vector3.one;
        /// <summary>
        /// segmentCount and interval go only into the stream query string; they do not size the
        /// mesh.
        /// </summary>
        public int segmentCount = 268;
        public int interval = 5000;
        public float radius = 0.1f;
        public int ringSides = 12;
    }
    private ThingDatabase<FiberTubeData> fiberTubeDataTD;

    private Mesh mesh;
    private MeshRenderer meshRenderer;

    [Header("Cable Settings")]
    public float radius = 0.1f;
    public int ringSides = 12;

    [SerializeField] private bool serialize = false;
    [SerializeField] private bool liveEditing = false;

    [Header("Control Points")]
    public List<Vector3> controlPoints = new List<Vector3>();

    //legacy 
    private List<Color> segmentColors = new List<Color>();

    private WebSocketConnection webSocketConnection;

    void Awake()
    {

        mesh = new Mesh();
        mesh.name = "FiberTubeMesh";
        GetComponent<MeshFilter>().mesh = mesh;
        meshRenderer = gameObject.GetComponent<MeshRenderer>();

        meshRenderer.material = new Material(Shader.Find("Custom/StandardColor"));
    }

    void Start()
    {
        // Initialize 
        LoadControlPoints();
    }

    void Update()
    {
        if (liveEditing)
        {
            // Rebuilds every frame while live editing. Each rebuild subdivides controlPoints in
            // place, so the point list can keep growing.
            BuildTubeMesh(false);

            // this was mainly for debugging. Serialize the control points to the json file on disk.
            if (serialize)
            {
                serialize = false;
                SaveControlPointsToJson("controlPoints_saved.json");
            }
        }
    }

    /// <summary>
    /// Returns a copy of points with extra points inserted so no span exceeds about minDistMeters
    /// after scaling by lossyScale. Points within 1e-4 of the last kept point are dropped as
    /// duplicates. Null or empty input returns an empty list.
    /// </summary>
    private List<Vector3> SubdivideControlPoints(List<Vector3> points, float minDistMeters, Vector3 lossyScale)
    {
        List<Vector3> result = new List<Vector3>();
        if (points == null || points.Count == 0) return result;

        result.Add(points[0]);

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 p0 = points[i];
            Vector3 p1 = points[i + 1];

            Vector3 p0Scaled = Vector3.Scale(p0, lossyScale);
            Vector3 p1Scaled = Vector3.Scale(p1, lossyScale);

            float distMeters = Vector3.Distance(p0Scaled, p1Scaled);

            // Spans that collapse to zero length after scaling get no inserts; only the endpoint
            // is kept, and only if it differs from the last kept point.
            if (distMeters <= Mathf.Epsilon)
            {
                if ((p1 - result[result.Count - 1]).sqrMagnitude > 1e-8f)
                    result.Add(p1);
                continue;
            }

            // The span is split into insertCount equal parts. A 1.2 m span at 0.5 m gives
            // ceil(2.4)=3 parts, so points are added at t=1/3 and 2/3.
            int insertCount = Mathf.Max(1, Mathf.CeilToInt(distMeters / minDistMeters));

            for (int j = 1; j < insertCount; j++)
            {
                float t = j / (float)insertCount;
                Vector3 interpolated = Vector3.Lerp(p0, p1, t);

                Vector3 interpolatedScaledM = Vector3.Scale(interpolated, lossyScale);
                Vector3 lastScaledM = Vector3.Scale(result[result.Count - 1], lossyScale);

                if ((interpolatedScaledM - lastScaledM).sqrMagnitude > 1e-8f)
                    result.Add(interpolated);
            }

            if ((p1 - result[result.Count - 1]).sqrMagnitude > 1e-8f)
                result.Add(p1);
        }

        return result;
    }

    public void BuildTubeMesh(bool generateColors)
    {
        if (controlPoints == null || controlPoints.Count < 2)
        {
            Debug.LogWarning("Control points not set or too few.");
            return;
        }

        // The result replaces controlPoints, so later color sampling works on the subdivided
        // points rather than the loaded ones.
        controlPoints = SubdivideControlPoints(controlPoints, 0.5f, transform.lossyScale);

        int pointCount = controlPoints.Count;
        int segmentCount = pointCount - 1;
        // Ring i owns vertices i*ringSides to i*ringSides+ringSides-1. The color update relies on
        // this layout.
        int vertexCount = pointCount * ringSides;
        int indexCount = segmentCount * ringSides * 2 * 3; // 2 tris per quad, 3 indices per tri

        Vector3[] vertices = new Vector3[vertexCount];
        Color[] colors = new Color[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        int[] triangles = new int[indexCount];

        // -- Build Vertices --
        // For each control point, we define 'ringSides' vertices on a ring in the plane perpendicular to the tangent.

        for (int i = 0; i < pointCount; i++)
        {
            // Compute the tangent at this control point
            Vector3 tangent;
            if (i == 0)
            {
                tangent = (controlPoints[1] - controlPoints[0]).normalized;
            }
            else if (i == pointCount - 1)
            {
                tangent = (controlPoints[i] - controlPoints[i - 1]).normalized;
            }
            else
            {
                // Midpoint tangent
                Vector3 inDir = (controlPoints[i] - controlPoints[i - 1]).normalized;
                Vector3 outDir = (controlPoints[i + 1] - controlPoints[i]).normalized;
                // Averaging the incoming and outgoing directions bends each ring halfway at
                // corners. A full reversal averages to zero and gives a zero tangent.
                tangent = ((inDir + outDir) * 0.5f).normalized;
            }

            // Choose an up vector that's not parallel to tangent
            // (If the cable is mostly vertical, pick a different up.)
            Vector3 up = Vector3.up;
            // Cross(up, tangent) would be zero when tangent is parallel to up, so a different up
            // is chosen near vertical.
            if (Vector3.Dot(tangent, up) >= 0.999999)
                up = Vector3.forward; // fallback
            else if (Vector3.Dot(tangent, up) <= -0.999999)
                up = -Vector3.forward; // fallback

            // Build a local coordinate frame
            Vector3 right = Vector3.Cross(up, tangent).normalized;
            Vector3 forward = Vector3.Cross(tangent, right).normalized;

            // Create the ring of vertices
            for (int j = 0; j < ringSides; j++)
            {
                float angle = (2f * Mathf.PI * j) / ringSides;
                Vector3 ringOffset = Mathf.Cos(angle) * right + Mathf.Sin(angle) * forward;
                Vector3 ringOffsetNormalized = ringOffset.normalized;



                int vertexIndex = i * ringSides + j;
                vertices[vertexIndex] = controlPoints[i] + ringOffsetNormalized * radius;
                // These normals point inward and are then replaced by RecalculateNormals below.
                normals[vertexIndex] = -ringOffsetNormalized; // opposite of the radial direction

                // For color, we simply default to green here. This new color system controls the color in the UpdateVertexColorsFromInputColors method. 
                colors[vertexIndex] = UnityEngine.Color.green;
            }
        }

        // -- Build Triangles -- 
        // For each segment, we connect ring i and ring i+1 to form quads, then split into 2 triangles.

        int tri = 0;
        for (int i = 0; i < segmentCount; i++)
        {
            for (int j = 0; j < ringSides; j++)
            {
                int current = i * ringSides + j;
                int next = (i + 1) * ringSides + j;

                // Next vertex in the ring, wrapping around
                int currentRingNext = i * ringSides + ((j + 1) % ringSides);
                int nextRingNext = (i + 1) * ringSides + ((j + 1) % ringSides);

                triangles[tri++] = currentRingNext;   // (1)
                triangles[tri++] = next;               // (2)
                triangles[tri++] = current;           // (0)

                triangles[tri++] = nextRingNext;      // (3)
                triangles[tri++] = next;               // (2)
                triangles[tri++] = currentRingNext;      // (1)

            }
        }


        mesh.Clear();
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.colors = colors;
        mesh.normals = normals;
        // Overwrites the normals assigned above with ones computed from the triangle winding.
        mesh.RecalculateNormals();
    }


    // ----------- begin data request and response ---------
    // this function is called to load the control points out of the scene database
    private void LoadControlPoints()
    {
        int interval = -1;
        int segmentCount = -1;

        fiberTubeDataTD = new ThingDatabase<FiberTubeData>(
        ApplicationManager.instance.database,
        "/scenes/" + SceneManager.instance.GetActiveSceneDescription().id + "/things/FiberTubeData/");

        // The callback runs asynchronously. Only the first record is used (see the break); control
        // points are appended to whatever the list already holds.
        fiberTubeDataTD.List((ThingList<FiberTubeData> list, string error) =>
        {
            if (error != null)
            {
                Debug.LogError("FiberTubeData list failed: " + error);
                return;
            }

            foreach (FiberTubeData data in list.list)
            {
                Debug.Log("Number of fiberCableControlPoints: " + data.fiberCableControlPoints.Length);
                foreach (Vector3 p in data.fiberCableControlPoints)
                {
                    controlPoints.Add(p);
                }

                interval = data.interval;
                segmentCount = data.segmentCount;

                ringSides = data.ringSides;
                radius = data.radius;
                transform.position = data.position;
                transform.rotation = Quaternion.Euler(data.rotation);
                transform.localScale = data.scale;

                break;
            }

            // real length in meters
            float length = ComputeCableLengthScaled(controlPoints, transform.lossyScale);
            Debug.Log($"Total cable length (scaled): {length:F2} units");


            BuildTubeMesh(true);

            //initialize web socket connection
            if (interval == -1 && segmentCount == -1)
            {
                Debug.LogError("FiberTubeCable: failed to parse segment count and interval.");
                return;
            }
            // The stream is connected only after the mesh exists, so colors arriving from it have
            // rings to land on.
            this.InitializeWebSocketConnection(interval, segmentCount);
        });
    }

    private float ComputeCableLengthScaled(List<Vector3> points, Vector3 scale)
    {
        float length = 0f;
        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 p0 = Vector3.Scale(points[i], scale);
            Vector3 p1 = Vector3.Scale(points[i + 1], scale);
            length += Vector3.Distance(p0, p1);
        }
        return length;
    }

    private void SaveControlPointsToJson(string saveFileName = "controlPoints_saved.json")
    {
        FiberTubeData data = new FiberTubeData();
        data.fiberCableControlPoints = new Vector3[controlPoints.Count];
        for (int i = 0; i < controlPoints.Count; i++)
        {
            data.fiberCableControlPoints[i] = new Vector3
            {
                x = controlPoints[i].x,
                y = controlPoints[i].y,
                z = controlPoints[i].z
            };
        }

        string json = JsonUtility.ToJson(data, true);
        string path = Path.Combine(Application.persistentDataPath, saveFileName);
        File.WriteAllText(path, json);
        Debug.Log("Control points saved to: " + path);
    }

    // prepares the connection to the data stream server.
    private void InitializeWebSocketConnection(int interval, int segmentCount)
    {
        this.webSocketConnection = this.GetComponent<WebSocketConnection>();

        if (this.webSocketConnection == null)
        { this.webSocketConnection = gameObject.AddComponent<WebSocketConnection>(); }


        this.webSocketConnection.serverAddress =
    "wss://data-stream.example/.well-known/bx-websockets/com.example.sensorfeed" +
    ":industrial-socket/data?interval=" + interval + "&segments=" + segmentCount;
        this.webSocketConnection.OnMessage += OnMessage;
        this.webSocketConnection.Connect();
    }

    // this event is called when the data stream server sends a message.
    private void OnMessage(byte[] bytes)
    {
        string s = Encoding.UTF8.GetString(bytes);
        // split the s by comma into an array
        string[] strs = s.Split(',');
        List<Color> colors = new List<Color>();
        foreach (string str in strs)
        {
            // convert the string to a float
            float num = float.Parse(str, System.Globalization.CultureInfo.InvariantCulture) * 0.01f; // based on the min/max values of the incoming data set, this might vary, just to published data set test server.
            Color c = Color.Lerp(Color.green, Color.red, num);
            colors.Add(c);
        }

        UpdateVertexColorsFromInputColors(colors, false);
    }

    // this converts the colors from incoming data to the vertex colors on the control points (not precisely the correct control points because they were 
    // additionally subdivide in order to optimize the amount of control points required for proper visualization).
    public void UpdateVertexColorsFromInputColors(List<Color> inputColors, bool reverse = false)
    {
        // Needs at least two points and one color. A zero-length cable also returns early, because
        // segmentLength would be zero.
        if (mesh == null || controlPoints == null || controlPoints.Count < 2 || inputColors == null || inputColors.Count == 0)
            return;

        float[] distances = new float[controlPoints.Count];
        distances[0] = 0f;
        for (int i = 1; i < controlPoints.Count; i++)
        {
            // IMPORTANT: transform control points to world space to account for scale/position/rotation
            Vector3 prev = transform.TransformPoint(controlPoints[i - 1]);
            Vector3 curr = transform.TransformPoint(controlPoints[i]);
            distances[i] = distances[i - 1] + Vector3.Distance(prev, curr);
        }

        float maxDistance = distances[distances.Length - 1];
        if (maxDistance <= 0f) return;
        int vertexCount = controlPoints.Count * ringSides;
        Color[] colors = mesh.colors;
        // A mismatch in vertex count means the mesh and ringSides are out of step, so a fresh
        // array is used instead.
        if (colors == null || colors.Length != vertexCount)
            colors = new Color[vertexCount];

        // With 5 colors over a 20 m cable, the colors sit at 0, 5, 10, 15 and 20 m, and a ring at
        // 7.5 m gets a half mix of colors 1 and 2.
        float segmentLength = inputColors.Count > 1 ? maxDistance / (inputColors.Count - 1) : maxDistance;

        Color SampleByDistance(float distance)
        {
            if (inputColors.Count == 1) return inputColors[0];

            if (reverse)
                distance = maxDistance - distance;

            int floorIndex = Mathf.FloorToInt(distance / segmentLength);
            // The clamp keeps floorIndex+1 valid at the far end, where t then reaches 1.
            floorIndex = Mathf.Clamp(floorIndex, 0, inputColors.Count - 2);

            float t = (distance - (floorIndex * segmentLength)) / segmentLength;

            return Color.Lerp(inputColors[floorIndex], inputColors[floorIndex + 1], t);
        }

        for (int i = 0; i < controlPoints.Count; i++)
        {
            Color sampled = SampleByDistance(distances[i]);
            int vertexStart = i * ringSides;
            for (int j = 0; j < ringSides; j++)
                colors[vertexStart + j] = sampled;
        }

        mesh.colors = colors;
    }
}
