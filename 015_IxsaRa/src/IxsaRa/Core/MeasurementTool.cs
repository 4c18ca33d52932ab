/*
 * Builds a polyline measurement from ray hits and shows its running length on a floating text
 * board. AddControlPoint stores the current hit point, spawns a sphere marker for it and redraws
 * the networked line. UpdateLineSegmentVisualization rebuilds the line from the stored points;
 * unless called right after a point was added, it also appends a live end point at the current
 * hit, places and turns the text board, and writes the summed length. The line object is created
 * in Start and used by the later calls. The text board exists only from the first point until
 * Clear, which OnDisable and OnDestroy both reach.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.UI;

namespace IxsaRa.Core
{
    public class MeasurementTool : ToolBaseClass
    {
        // Measurement Polyline Settings
        [Header("Line Settings")]
        [Tooltip("Line Width [m]")]
        [Range(0.01f, 0.1f)]
        public float lineWidth = 0.01f;

        /// <summary>
        /// Edge length of the uniform scale given to each marker sphere; it is multiplied by
        /// transform.localScale.x when the marker is spawned, so later scale changes leave existing
        /// markers unchanged.
        /// </summary>
        [Tooltip("Start/End Point Size [m]")]
        [Range(0.01f, 0.2f)]
        public float controlPointSize = 0.02f;

        // measurement visualization
        private ViewingSetupModule.NetworkLineRenderer polylineNLR;
        /// <summary>
        /// Measured points in world space, in the order they were added. A non-empty list is what
        /// ActiveMeasurement reports as a running measurement.
        /// </summary>
        private List<Vector3> controlPointList = new List<Vector3>();
        /// <summary>
        /// One marker object per entry of controlPointList, added in the same call and destroyed
        /// together in Clear.
        /// </summary>
        private List<GameObject> controlPointGeometryList = new List<GameObject>();
        /// <summary>
        /// Root of the text board prefab; it is null whenever no measurement is running, and
        /// ClearNetworkTextDisplay relies on that null to skip work.
        /// </summary>
        private TelneMex.NetworkLocalTransformObject display;
        /// <summary>
        /// Text component found under display; set and cleared together with display.
        /// </summary>
        private UIBoard networkTextDisplay;

        public override void Awake()
        {
            base.Awake();

            // default tool icon
            iconPath = "Textures/Icons/ruler";
        }

        /// <summary>
        /// Creates the single line object the other methods draw into. It stays hidden until the
        /// first point is added.
        /// </summary>
        void Start()
        {
            // Init Measurement Polyline
            var measurementPolylineGameObject = Instantiate(Resources.Load("Prefabs/NetworkLineRenderer", typeof(GameObject))) as GameObject;
            measurementPolylineGameObject.name = measurementPolylineGameObject.name + "_MeasurementPolyline";
            polylineNLR = measurementPolylineGameObject.GetComponent<ViewingSetupModule.NetworkLineRenderer>();
            // The line goes on the layer named Ignore Raycast so that the ray placing points
            // should not land on the line itself.
            polylineNLR.SetLayerMask("Ignore Raycast");
            polylineNLR.SetEnabledFlag(false);
            polylineNLR.SetColor(Color.magenta);
        }

        public override void OnDisable()
        {
            base.OnDisable();
            Clear();
        }

        void OnDestroy()
        {
            // The line lives on its own GameObject, not on this one, so it has to be destroyed
            // here explicitly.
            DestroyImmediate(polylineNLR.gameObject);
            ClearNetworkTextDisplay();
        }

        /// <summary>
        /// Called only when the first point of a measurement is added, so there is one board per
        /// measurement.
        /// </summary>
        private void InitNetworkTextDisplay()
        {
            var displayGameObject = Instantiate(Resources.Load("Prefabs/TransformableUIText", typeof(GameObject))) as GameObject;
            displayGameObject.name = displayGameObject.name + "_MeasurementDisplay";
            display = displayGameObject.GetComponent<TelneMex.NetworkLocalTransformObject>();
            networkTextDisplay = displayGameObject.GetComponentInChildren<UIBoard>();
        }

        private void ClearNetworkTextDisplay()
        {
            // A second call, for example Clear followed by OnDestroy, finds display already null
            // and does nothing.
            if(display != null)
            {
                DestroyImmediate(display.gameObject);
                display = null;
                networkTextDisplay = null;
            }
        }

        public void Clear()
        {
            controlPointList.Clear();

            // Unity's bool test on the component skips the line when it is destroyed or not yet
            // created, for example when OnDisable runs before Start.
            if (polylineNLR)
            {
                polylineNLR.ClearControlPoints();
            }

            foreach (GameObject controlPointGeometry in controlPointGeometryList)
            {
                DestroyImmediate(controlPointGeometry);
            }
            controlPointGeometryList.Clear();

            if (polylineNLR)
            {
                polylineNLR.SetEnabledFlag(false);
            }

            ClearNetworkTextDisplay();
        }

        public bool ActiveMeasurement()
        {
            return (controlPointList.Count > 0)? true : false;
        }

        // rayPointer miss -> end point
        public void AddControlPoint()
        {
            // A hit distance of zero or less counts as no hit, and nothing is added.
            if(rayPointer.hitInfo.distance > 0f)
            {
                // The first point starts a measurement: it shows the line, sets its width and
                // creates the board with a reading of 0.
                if (!ActiveMeasurement())
                {
                    polylineNLR.SetEnabledFlag(true);
                    // The width is scaled once, at the start of the measurement; for example, 0.01
                    // at localScale.x 3 gives 0.03.
                    polylineNLR.SetLineWidth(lineWidth * transform.localScale.x);

                    // display measurement
                    InitNetworkTextDisplay();
                    networkTextDisplay.SetText(string.Format("Dist: {0:0.##}m", 0f));
                }

                // The stored point is pulled back toward the ray origin by 0.004 times
                // lossyScale.x. At scale 2, for example, it sits 0.008 units in front of the hit
                // surface.
                Vector3 hitPoint = rayPointer.hitInfo.point;

                // offset along the -ray
                hitPoint += rayPointer.ray.direction * -0.004f * transform.lossyScale.x;

                // The point is appended before its marker is made, so the marker name index
                // Count-1 matches this point's index.
                controlPointList.Add(hitPoint);

                InitControlPointGeometry(hitPoint);
                // Passing true redraws only the stored points, with no live end segment and no
                // update to the board.
                UpdateLineSegmentVisualization(true);
            }
        }

        /// <summary>
        /// Redraws the whole line on every call. With addedCPFlag false it also follows the current
        /// hit as a live end point and refreshes the board's position, rotation and text.
        /// </summary>
        public void UpdateLineSegmentVisualization(bool addedCPFlag = false)
        {
            // Needs both a current hit and at least one stored point; otherwise the line keeps
            // whatever it last showed.
            if(rayPointer.hitInfo.distance > 0f && controlPointList.Count > 0)
            {
                polylineNLR.ClearControlPoints();

                foreach(Vector3 controlPoint in controlPointList)
                {
                    polylineNLR.AddControlPoint(controlPoint);
                }

                if (!addedCPFlag)
                {
                    Vector3 rayHitPoint = rayPointer.hitInfo.point;

                    // offset along the -ray
                    rayHitPoint += rayPointer.ray.direction * -0.004f * transform.lossyScale.x;

                    // line end point
                    polylineNLR.AddControlPoint(rayHitPoint);

                    // The board is turned relative to the local user's camera.
                    GameObject mainCamera = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO();
                    float offsetDisplay = 0.12f; // display offset from surface

                    // The live segment runs from the last stored point to the current hit.
                    Vector3 startPos = controlPointList[controlPointList.Count - 1];
                    Vector3 dispDir = rayHitPoint - startPos;

                    // The board sits 0.12 units past the hit along that segment. It is then moved
                    // 0.05 times the camera's scale toward the camera.
                    Vector3 displayPos = rayHitPoint + dispDir.normalized * offsetDisplay;

                    // offset towards the camera
                    displayPos += (mainCamera.transform.position - displayPos).normalized * 0.05f * mainCamera.transform.lossyScale.x;

                    if (display != null)
                        display.transform.position = displayPos;

                    // Dropping the height difference keeps the board upright. A purely vertical
                    // segment leaves dispDir zero, which skips the rotation and text update for
                    // that frame.
                    dispDir.y = 0; //Pitch lock

                    if (dispDir.magnitude > 0f)
                    {
                        // Looks along the segment's horizontal direction, then turns 90 degrees
                        // about the vertical axis, so the board's forward axis is at right angles
                        // to the segment.
                        Quaternion displayRot = Quaternion.LookRotation(dispDir, Vector3.up) * Quaternion.Euler(0f, -90f, 0f);

                        // face the camera
                        float dFDispPos = (displayPos + displayRot * Vector3.forward - mainCamera.transform.position).magnitude;
                        float dBDispPos = (displayPos + displayRot * Vector3.back - mainCamera.transform.position).magnitude;
                        if (dBDispPos > dFDispPos)
                        {
                            displayRot *= Quaternion.Euler(0f, 180f, 0f);
                        }

                        if (display != null)
                            display.transform.rotation = displayRot;

                        // accumulate total length
                        float measurementTotalLength = 0f;
                        // Sums the stored segments and then the live one. For example, points
                        // (0,0,0) and (3,0,0) with a hit at (3,4,0) give 3 + 4 = 7, shown as
                        // "Dist: 7m".
                        for (int i = 0; i < controlPointList.Count-1; ++i)
                        {
                            measurementTotalLength += (controlPointList[i + 1] - controlPointList[i]).magnitude;
                        }
                        measurementTotalLength += (rayHitPoint - startPos).magnitude;

                        // display
                        networkTextDisplay.SetText(string.Format("Dist: {0:0.##}m", measurementTotalLength));
                    }
                }
            }
        }

        /// <summary>
        /// Spawns one networked sphere at point; it is called right after the point is appended to
        /// controlPointList.
        /// </summary>
        private void InitControlPointGeometry(Vector3 point)
        {
            // init network control point geometry
            var controlPoint = Instantiate(Resources.Load("Prefabs/NetworkGeometryPrimitive", typeof(GameObject))) as GameObject;
            controlPoint.name = controlPoint.name + string.Format("_MeasurementControlPoint{0}", controlPointList.Count - 1);
            controlPointGeometryList.Add(controlPoint);
            ViewingSetupModule.NetworkGeometryPrimitive controlPointNGP = controlPoint.GetComponent<ViewingSetupModule.NetworkGeometryPrimitive>();
            controlPointNGP.InitPrimitive(PrimitiveType.Sphere);
            controlPointNGP.SetLayerMask("Ignore Raycast");
            controlPointNGP.SetEnabledFlag(true);
            controlPointNGP.SetColor(Color.cyan);
            controlPointNGP.SetTransform(point, null, new Vector3(controlPointSize, controlPointSize, controlPointSize) * transform.localScale.x);
        }

        /// <summary>
        /// Lets the Flystick bindings add a start point only when no point exists yet.
        /// </summary>
        public int GetControlPointCount()
        {
            return controlPointList.Count;
        }
    }
}
