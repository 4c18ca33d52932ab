/*
 * Keeps a capped, spaced-out list of control points for a freehand line and hands it to a
 * NetworkLineRenderer. That renderer is created from a prefab in Awake and destroyed with this
 * component. Width and enabled state are forwarded straight to the renderer, while minimum spacing
 * and the segment cap are applied in AddPoint.
 */
using UnityEngine;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class Scribble : MonoBehaviour
    {
        [Tooltip("Line Width [m]")]
        [Range(0.0025f, 0.05f)]
        public float lineWidth = 0.005f;
        [Tooltip("Min Distance between Control Points [m]")]
        [Range(0, 0.1f)]
        public float minSegDist = 0.005f;
        [Tooltip("Max Segment Count")]
        [Range(2, 2000)]
        public int maxSegmentCount = 100;

        NetworkLineRenderer scribbleNLR;

        private void Awake()
        {
            if (scribbleNLR == null)
            {
                GameObject goScribble = Instantiate(Resources.Load("Prefabs/NetworkLineRenderer", typeof(GameObject))) as GameObject;
                goScribble.name += "_Scribble";
                scribbleNLR = goScribble.GetComponent<NetworkLineRenderer>();
                scribbleNLR.SetLayerMask("Ignore Raycast");
                scribbleNLR.SetEnabledFlag(false);
                scribbleNLR.SetColor(Color.magenta);
            }
        }

        private void OnDestroy()
        {
            DestroyImmediate(scribbleNLR.gameObject);
        }

        public void SetEnabledFlag(bool flag)
        {
            scribbleNLR.SetEnabledFlag(flag);
        }

        public void ClearPoints()
        {
            scribbleNLR.ClearControlPoints();
        }

        public void SetMaxSegmentCount(int value)
        {
            maxSegmentCount = value;
        }

        public void SetLineWidth(float value)
        {
            lineWidth = value;
            scribbleNLR.SetLineWidth(lineWidth);
        }

        public void SetMinSegDist(float value)
        {
            minSegDist = value;
        }

        public void AddPoint(Vector3 pos)
        {
            var lst = scribbleNLR.GetControlPoints();
            if (lst.Count == 0)
            {
                lst.Add(pos);
                scribbleNLR.SetControlPointList(lst);
                return;
            }

            if (lst.Count > 0)
            {
                // Spacing is measured in this object's local units by dividing by lossyScale.x.
                // With scale 2 and minSegDist 0.005, a point 0.008 away in world space counts as
                // 0.004 and is dropped.
                if ((lst[lst.Count - 1] - pos).magnitude * (1 / transform.lossyScale.x) > minSegDist)
                    lst.Add(pos);

                // Removing the oldest point keeps a sliding window of the newest maxSegmentCount
                // points, so long strokes lose their start.
                if (lst.Count > maxSegmentCount)
                    lst.RemoveAt(0);

                scribbleNLR.SetControlPointList(lst);
            }
        }
    }
}
