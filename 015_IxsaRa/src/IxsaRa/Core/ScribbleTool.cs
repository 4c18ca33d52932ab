/*
 * A tool that draws freehand strokes where its ray hits scene geometry, using a Scribble component
 * it adds to the same object in Awake. Input bindings first update the ray and then call AddPoint,
 * which reads the ray pointer's latest hit. Enabling shows the line at a width scaled by the
 * object's size, and disabling hides it.
 */
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class ScribbleTool : ToolBaseClass
    {
        [Header("Scribble Settings")]
        [Tooltip("Line Width [m]")]
        [Range(0.0025f, 0.05f)]
        public float lineWidth = 0.005f;
        [Tooltip("Min Distance between Control Points [m] ")]
        [Range(0, 0.1f)]
        public float minSegDist = 0.005f;
        [Tooltip("Max Segment Count")]
        [Range(2, 2000)]
        public int maxSegmentCount = 150;

        Scribble scribble;

        public override void Awake()
        {
            base.Awake();
            sceneObjectDraggingSupport = false;
            uiObjectDraggingSupport = false;
            iconPath = "Textures/Icons/marker";

            scribble = gameObject.AddComponent<Scribble>();
            scribble.SetLineWidth(lineWidth);
            scribble.SetMinSegDist(minSegDist);
            scribble.SetMaxSegmentCount(maxSegmentCount);
        }

        public override void Enable(bool flag)
        {
            base.Enable(flag);
            if (flag)
            {
                scribble.SetEnabledFlag(true);
                // The width is rescaled on each enable so it follows the current scale: lineWidth
                // 0.005 at scale 0.5 draws 0.0025.
                scribble.SetLineWidth(lineWidth * transform.lossyScale.x);
            }
        }

        public override void OnDisable()
        {
            base.OnDisable();
            scribble.SetEnabledFlag(false);
        }

        public void Clear()
        {
            scribble.ClearPoints();
        }

        public void AddPoint(Vector3? fallbackPoint = null)
        {
            Vector3 pos = Vector3.zero;
            // A positive hit distance counts as a hit. The point is pulled back along the ray by
            // 0.004 times the x scale, so the line sits in front of the surface rather than in it.
            if (rayPointer.hitInfo.distance > 0)
            {
                pos = rayPointer.hitInfo.point;
                pos += rayPointer.ray.direction * -0.004f * transform.lossyScale.x;

            } else
            {
                // no hit, check for fallback point
                if(fallbackPoint == null)
                {
                    // no fallback point
                    // use default
                    pos = transform.position + transform.forward * rayLength * transform.lossyScale.x;
                } else
                {
                    // use fallback point provided
                    pos = (Vector3)fallbackPoint;
                }
            }

            scribble.AddPoint(pos);
        }
    }
}
