/*
 * Animates flow indicators along a path of control points for a flow shader. Start reads the leaf
 * transforms under controlPointsParent as control points and turns their cumulative path lengths
 * into positions from 0 to 1. From those positions it derives each flow's start, end and span,
 * then uploads everything as material properties. LateUpdate then advances one position per flow
 * each frame, wraps it inside its span, and sends positions, colors, interval and brightness
 * again. The public methods change direction, speed, color, velocity mode, activation or control
 * points between frames, mostly by editing the lists and structs that LateUpdate reads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Behavior
{
public class FlowBehavior : MonoBehaviour
{
        /// <summary>
        /// Every descendant with a parent and no children becomes a control point, in
        /// GetComponentsInChildren order; Awake falls back to this object's own transform when
        /// unset.
        /// </summary>
        [Tooltip("All flow control points under this gameObject")]
        [SerializeField]
        private Transform controlPointsParent;

        [SerializeField]
        private bool useIndividualColor = true;

        /// <summary>
        /// Sent unchanged to the shader as "interval" in Start and every LateUpdate.
        /// </summary>
        [Tooltip("Size of the flow indicator")]
        [SerializeField]
        private float interval = 0.05f;

        [Range(-15f, 15f)]
        [SerializeField]
        private float brightness = 2;

        /// <summary>
        /// In uniform mode a flow moves span × uniformVelocity × flowSpeedFactor per second, so
        /// every flow crosses its span in 1 / (uniformVelocity × flowSpeedFactor) seconds whatever
        /// its length, e.g. 10 s at 0.1 and factor 1.
        /// </summary>
        [SerializeField]
        private float uniformVelocity = 0.1f;

        /// <summary>
        /// Each entry's indices point into normalized_control_points, so they must lie between 0
        /// and the control point count minus one.
        /// </summary>
        [SerializeField]
        List<FlowInfo> flows;

        /// <summary>
        /// Overwritten in Start with the material of this object's Renderer; all later property
        /// writes go to that material.
        /// </summary>
        [SerializeField]
        Material flowMat;

        [SerializeField]
        Color frontColor;

        [SerializeField]
        Color backColor;

        /// <summary>
        /// FlowControl copies this at its Start; ToogleUniformVelocity changes it.
        /// </summary>
        public bool useUniformVelocity;

        /// <summary>
        /// Set through UpdateFlowSpeedFactor and multiplied into the speed in both velocity modes.
        /// </summary>
        float flowSpeedFactor = 1f;

        /// <summary>
        /// xyz is a control point's world position; w is 1 for objects tagged DummyCP and 0
        /// otherwise.
        /// </summary>
        List<Vector4> control_points;
        /// <summary>
        /// Cumulative path length up to each control point divided by the total, one entry per
        /// point, from 0 to 1.
        /// </summary>
        List<float> normalized_control_points;

        public enum FlowDirection { Front, Back };
        FlowDirection flowDirection;

        /// <summary>
        /// Holds each flow's normalized span, used as its base speed in uniform mode.
        /// </summary>
        List<float> unfiromFlowSpeeds;
        /// <summary>
        /// Current normalized position of each flow along the whole path, in flows order.
        /// </summary>
        List<float> flowPositions;
        /// <summary>
        /// Two entries per flow, its lower and then its higher control-point index, stored as
        /// floats.
        /// </summary>
        List<float> flowIntervals;
        List<float> flowSpeeds;
        /// <summary>
        /// Pose at the last refresh; LateUpdate re-reads control points only after this object
        /// moved or rotated.
        /// </summary>
        Vector3 lastPos;
        Quaternion lastRot;

        /// <summary>
        /// Set only at the end of a successful Start; while false SetActivated cannot turn the
        /// component on.
        /// </summary>
        bool initialized;
        bool activated = true;

        float defaultFlowSpeed = 0.1f;
        float defaultRadius = 100.0f;

        int maxControlPoints = 50;

        /// <summary>
        /// FlowInfo is a struct, so every edit in this class copies an entry out of flows, changes
        /// the copy and writes it back.
        /// </summary>
        [System.Serializable]
        public struct FlowInfo
        {
                public int startIndex;
                public int endIndex;
                public float speed;
                public float radius;
                public Color color;

                [HideInInspector]
                public FlowDirection direction;

                /// <summary>
                /// Normalized positions of the start and end control points, filled in Start and
                /// swapped by SwitchFlowDirection.
                /// </summary>
                [HideInInspector]
                public float startPos;

                [HideInInspector]
                public float endPos;

                /// <summary>
                /// Absolute difference of startPos and endPos, so switching direction leaves it
                /// unchanged.
                /// </summary>
                [HideInInspector]
                public float distance;
        }

        void Awake()
        {
            if (controlPointsParent == null)
            {
                controlPointsParent = transform;
            }
        }

        // Use this for initialization
        void Start()
        {
            flowPositions = new List<float>();
            flowIntervals = new List<float>();

            flowMat = GetComponent<Renderer>().material;
            flowMat.color = frontColor;

            lastPos = this.transform.position;
            lastRot = this.transform.rotation;

            Transform[] transforms = controlPointsParent.GetComponentsInChildren<Transform>();

            control_points = new List<Vector4>();
            normalized_control_points = new List<float>();
            foreach (Transform t in transforms)
            {
                // A transform that has children is skipped, so only leaves count as points.
                if (t.parent != null && t.childCount == 0)
                {
                    Vector4 costumTransform = t.position;

                    if (t.gameObject.tag == "DummyCP")
                    {
                        costumTransform.w = 1;
                    }
                    else
                    {
                        costumTransform.w = 0;
                    }

                    control_points.Add(costumTransform);
                }

            }
            // On a rejected count the list is cleared before initialized is set, which makes
            // LateUpdate return early and keeps SetActivated from enabling the component.
            if (control_points.Count < 2)
            {
                Debug.LogError("To be able to use FlowBehaviour, at least 2 control points has to be specified.");
                control_points.Clear();
                return;
            }
            if (control_points.Count > maxControlPoints)
            {
                Debug.LogError("To be able to use FlowBehaviour, at most " + maxControlPoints + " control points has to be specified.");
                control_points.Clear();
                return;
            }
            float[] control_point_distances = new float[control_points.Count - 1];

            //calculate lengths
            float full_length = 0.0f;
            for (int i = 0; i < control_points.Count - 1; i++)
            {
                control_point_distances[i] = Vector3.Distance(control_points[i], control_points[i + 1]);
                full_length += control_point_distances[i];
            }
            // Example: segment lengths 1 and 3 give full_length 4 and positions 0, 0.25, 1; the
            // last entry is written as exactly 1 instead of being accumulated.
            normalized_control_points.Add(0);
            for (int i = 1; i < control_points.Count - 1; i++)
            {
                float cpos = control_point_distances[i - 1] / full_length;
                normalized_control_points.Add(cpos + normalized_control_points[i - 1]);
            }

            normalized_control_points.Add(1);

           

            List<float> flowRadii = new List<float>();
            List<Vector4> flowColors = new List<Vector4>();
            unfiromFlowSpeeds = new List<float>();
            flowSpeeds = new List<float>(flows.Count);
            for (int i = 0; i < flows.Count; i++)
            {
                FlowInfo f = flows[i];

                // Over those positions, startIndex 2 and endIndex 0 give startPos 1, endPos 0,
                // distance 1 and direction Back.
                f.startPos = normalized_control_points[flows[i].startIndex];
                f.endPos = normalized_control_points[flows[i].endIndex];

                f.distance = Mathf.Abs(f.startPos-f.endPos);

                f.direction = f.startIndex < f.endIndex ? FlowDirection.Front : FlowDirection.Back;


                flows[i] = f;
                

                flowPositions.Add(f.startPos);
                var start = f.startIndex;
                var end = f.endIndex;
                if(start < end)
                {
                    flowIntervals.Add(start);
                    flowIntervals.Add(end);
                }
                else
                {
                    flowIntervals.Add(end);
                    flowIntervals.Add(start);
                }
               

                // A radius or speed of zero or less falls back to the default here; speeds set
                // later through UpdateFlowSpeed get no such fallback.
                flowRadii.Add(f.radius > 0 ? f.radius : defaultRadius);

                unfiromFlowSpeeds.Add(flows[i].distance);

                flowSpeeds.Add(flows[i].speed > 0 ? flows[i].speed : defaultFlowSpeed);

                Color col;

                if (useIndividualColor)
                {
                    col = f.color;
                }
                else
                {
                    col = flowMat.color;
                }

                flowColors.Add(col);


            }

            // Every array is in flows or control-point order, and the counts are passed alongside
            // them.
            flowMat.SetVectorArray("control_points", control_points);
            flowMat.SetInt("numberOfControlPoints", control_points.Count);
            flowMat.SetFloat("interval", interval);
            flowMat.SetInt("numberOfFlows", flows.Count);
            flowMat.SetFloat("brightness", brightness);

            flowMat.SetFloatArray("normalized_control_points", normalized_control_points);
            flowMat.SetFloatArray("globalFlowPositions", flowPositions);
            flowMat.SetFloatArray("flowIntervals", flowIntervals);
            flowMat.SetFloatArray("flow_radius", flowRadii);

            flowMat.SetVectorArray("flowColor", flowColors);

            initialized = true;
        }

        private void LateUpdate()
        {

            if (activated)
            {
                // Covers a Start that rejected its control points and left the list empty.
                if (control_points.Count < 2)
                {
                    return;
                }

                // UpdateControlPoints resends only positions; normalized_control_points and each
                // flow's span keep their Start values.
                if (lastPos != transform.position || lastRot != transform.rotation)
                {
                    lastPos = transform.position;
                    lastRot = transform.rotation;
                    UpdateControlPoints();
                }

                List<Vector4> flowColors = new List<Vector4>();

                // Iterate through flow wraps
                for (int i = 0; i < flows.Count; i++)
                {

                    float currentFlowSpeed = 0.0f;

                    if (useUniformVelocity)
                    {
                        currentFlowSpeed = unfiromFlowSpeeds[i] * uniformVelocity * flowSpeedFactor;
                    }
                    else
                    {

                        // The search only decides whether a speed is set: any position up to 1
                        // matches, and the speed is the same for every segment.
                        for (int j = 0; j < normalized_control_points.Count - 1; j++)
                        {
                            if (flowPositions[i] <= normalized_control_points[j + 1])
                            {
                                currentFlowSpeed = flowSpeeds[i] * flowSpeedFactor;
                                break;
                            }
                        }
                    }

                    // Flows whose start index is lower move up the path, the others move down.
                    if (flows[i].startIndex < flows[i].endIndex)
                    {
                        flowPositions[i] += Time.deltaTime * currentFlowSpeed;
                    }
                    else
                    {
                        flowPositions[i] -= Time.deltaTime * currentFlowSpeed;
                    }

                    // For a Front flow from 0.2 to 0.8 (distance 0.6), 0.81 becomes 0.21. For a
                    // Back flow from 0.8 to 0.2 both checks run: 0.5 drops to -0.1 and comes back
                    // to 0.5, while 0.19 becomes 0.79.
                    if (flowPositions[i] > flows[i].endPos)
                    {
                        flowPositions[i] -= flows[i].distance;
                    }

                    if (flowPositions[i] < flows[i].startPos)
                    {
                        flowPositions[i] += flows[i].distance;
                    }


                    
                    // Rebuilt every frame, so colors changed by UpdateFlowColor or
                    // SwitchFlowDirection show on the next frame.
                    Color col;

                    if (useIndividualColor)
                    {
                        col = flows[i].color;
                    }
                    else
                    {
                        col = flowMat.color;
                    }

                    flowColors.Add(col);
                }

                // Radii, flowIntervals and counts are not resent; they keep their Start values.
                flowMat.SetFloatArray("globalFlowPositions", flowPositions);

                flowMat.SetFloat("interval", interval);
                flowMat.SetFloat("brightness", brightness);

                flowMat.SetVectorArray("flowColor", flowColors);
            }
        }

        /// <summary>
        /// Swaps each flow's indices and positions so it runs the other way over the same span,
        /// without resetting its position. Every flow's color is overwritten with frontColor or
        /// backColor by its new direction, replacing any individual color. The component-wide
        /// direction also flips and sets the material color used when useIndividualColor is off.
        /// </summary>
        public void SwitchFlowDirection()
        {
            for (int i = 0; i < flows.Count; i++)
            {
                FlowInfo f = flows[i];

                f.direction = f.direction == FlowDirection.Front ? FlowDirection.Back : FlowDirection.Front;

                f.color = f.direction == FlowDirection.Front ? frontColor : backColor;

                var start = f.startIndex;
                f.startIndex = f.endIndex;
                f.endIndex = start;

                var startPos = f.startPos;
                f.startPos = f.endPos;
                f.endPos = startPos;

                

                flows[i] = f;
            }

            flowDirection = flowDirection == FlowDirection.Front ? FlowDirection.Back : FlowDirection.Front;

            flowMat.color = flowDirection == FlowDirection.Back ? backColor : frontColor;
        }

        public void SetActivated(bool flag)
        {
            // Activation requires a successful Start; with initialized false, any call leaves
            // LateUpdate off.
            activated = flag && initialized;
        }

        public void ToogleUniformVelocity(bool flag)
        {
            useUniformVelocity = flag;
            // Changing mode also puts every flow back at its start position.
            for (int i = 0; i < flowPositions.Count; i++)
            {
                flowPositions[i] = flows[i].startPos;
            }
        }

        /// <summary>
        /// Indices at or past the end of flows are ignored. The speed is stored even if zero or
        /// negative, and a negative speed moves the flow against its direction. Only the
        /// non-uniform mode reads flowSpeeds.
        /// </summary>
        public void UpdateFlowSpeed(float newSpeed, int flowNumber = 0)
        {
            if (flowNumber >= flows.Count)
            {
                return;
            }
            FlowInfo f = flows[flowNumber];

            f.speed = newSpeed;

            flows[flowNumber] = f;

            flowSpeeds[flowNumber] = newSpeed;

        }

        /// <summary>
        /// Only the struct changes; LateUpdate shows it next frame, and only while
        /// useIndividualColor is on.
        /// </summary>
        public void UpdateFlowColor(Color newColor, int flowNumber = 0)
        {
            if (flowNumber >= flows.Count)
            {
                return;
            }
            FlowInfo f = flows[flowNumber];

            f.color = newColor;

            flows[flowNumber] = f;
        }

        /// <summary>
        /// Returns the speed as set on the flow, which may be 0 even though Start used
        /// defaultFlowSpeed; float.MinValue marks an index out of range.
        /// </summary>
        public float GetFlowSpeed(int index = 0)
        {
            if (index >= flows.Count)
            {
                return float.MinValue;
            }

            return flows[index].speed;
        }

        /// <summary>
        /// Out-of-range indices get the material color, the one flows use when individual colors
        /// are off.
        /// </summary>
        public Color GetFlowColor(int index = 0)
        {
            if (index >= flows.Count)
            {
                return flowMat.color;
            }
            else
            {
                return flows[index].color;
            }
        }

        /// <summary>
        /// Repeats the collection from Start without the count checks and without recomputing
        /// normalized positions; numberOfControlPoints keeps its Start value.
        /// </summary>
        public void UpdateControlPoints()
        {
            Transform[] transforms = controlPointsParent.GetComponentsInChildren<Transform>();

            control_points = new List<Vector4>();
            foreach (Transform t in transforms)
            {
                if (t.parent != null && t.childCount == 0)
                {
                    Vector4 costumTransform = t.position;

                    if (t.gameObject.tag == "DummyCP")
                    {
                        costumTransform.w = 1;
                    }
                    else
                    {
                        costumTransform.w = 0;
                    }

                    control_points.Add(costumTransform);
                }
            }

            flowMat.SetVectorArray("control_points", control_points);
        }

       
        /// <summary>
        /// FlowControl calls this with its combined lever speed; it takes effect on the next
        /// LateUpdate.
        /// </summary>
        public void UpdateFlowSpeedFactor(float newSpeedfactor)
        {
            flowSpeedFactor = newSpeedfactor;
        }
}
}
