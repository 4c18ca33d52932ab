/*
 * Mirrors a LineRenderer's points and style onto networked state. Awake wraps each style setting
 * in a NetworkProperty whose callback is a private Apply method that writes to the LineRenderer,
 * and registers it under a string key. Public Set methods go through those properties. The
 * control-point methods instead write positions straight to the renderer and then grow the base
 * class's transform list to match. The per-index overrides give the base class only positions:
 * rotation and scale are fixed to identity and one, and values passed in for them are dropped.
 */
using TelneMex;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Core
{
    public class InterpolatedNetworkLineRenderer : NetworkTransformListObject
    {
        private LineRenderer lineRenderer;

        private NetworkProperty<bool> enabledFlag;
        private NetworkProperty<ushort> numberOfPoints;
        private NetworkProperty<string> layerMask;
        private NetworkProperty<float> width;
        private NetworkProperty<Color> color;
        private NetworkProperty<int> cornerVertices;
        private NetworkProperty<int> endCapVertices;

        /// <summary>
        /// All properties are created and registered before base.Awake runs, so they already exist
        /// when the base class initializes.
        /// </summary>
        protected override void Awake()
        {
            lineRenderer = GetComponent<LineRenderer>();

            enabledFlag = new NetworkProperty<bool>(ApplyEnabledFlag);
            AddProperty("enabledFlag", enabledFlag);

            numberOfPoints = new NetworkProperty<ushort>(ApplyNumberOfPoints);
            AddProperty("numberOfPoints", numberOfPoints);

            layerMask = new NetworkProperty<string>(ApplyLayerMask);
            AddProperty("layerMask", layerMask);

            width = new NetworkProperty<float>(ApplySetWidth);
            AddProperty("width", width);

            color = new NetworkProperty<Color>(ApplySetColor);
            AddProperty("color", color);
            
            cornerVertices = new NetworkProperty<int>(ApplyCornerVertices);
            AddProperty("cornerVertices", cornerVertices);

            endCapVertices = new NetworkProperty<int>(ApplyEndCapVertices);
            AddProperty("endCapVertices", endCapVertices);

            base.Awake();
        }
        /// <summary>
        /// Grows networkTransforms until it has at least one entry per line point: with 3 entries
        /// and 5 points it adds 2. It never removes entries when the line shrinks.
        /// </summary>
        private void assureTransforms()
        {
            if (networkTransforms.Count < lineRenderer.positionCount)
                AddTransforms(lineRenderer.positionCount - networkTransforms.Count);
        }

        public void SetEnabledFlag(bool flag)
        {
            enabledFlag.Set(flag);
        }
        private void ApplyEnabledFlag(bool flag)
        {
            gameObject.SetActive(flag);
        }

        /// <summary>
        /// Clears history, then moves each line point to SimpleTransform.Nowhere and calls Update
        /// after every move. Only after that does the base class finish disabling.
        /// </summary>
        protected override void OnDisable()
        {
            ClearHistory();
            for (int i = 0; i < lineRenderer.positionCount; i++)
            {
                SetPosition(SimpleTransform.Nowhere, (uint)i);
                Update();
            }
            base.OnDisable();
        }

        public void SetNumberOfPoints(ushort count)
        {
            numberOfPoints.Set(count);
        }
        /// <summary>
        /// positionCount is set before assureTransforms so the transform list is grown against the
        /// new count.
        /// </summary>
        private void ApplyNumberOfPoints(ushort count)
        {
            lineRenderer.positionCount = count;
            assureTransforms();
        }

        public void ClearControlPoints()
        {
            SetControlPointList(new List<Vector3>());
        }

        /// <summary>
        /// The post-increment returns the old count, which is the index of the new slot: with 4
        /// points, count is 4, positionCount becomes 5 and the point lands at index 4.
        /// </summary>
        public void AddControlPoint(Vector3 pos)
        {
            var count = lineRenderer.positionCount++;
            lineRenderer.SetPosition(count, pos);
            assureTransforms();
        }

        /// <summary>
        /// Replaces every point. An empty list sets positionCount to 0, which is how
        /// ClearControlPoints empties the line.
        /// </summary>
        public void SetControlPointList(List<Vector3> list)
        {
            var count = list.Count;
            lineRenderer.positionCount = count;
            lineRenderer.SetPositions(list.ToArray());
            assureTransforms();
        }

        public void SetControlPointArray(Vector3[] points)
        {
            lineRenderer.positionCount = points.Length;
            lineRenderer.SetPositions(points);
            assureTransforms();
        }

        /// <summary>
        /// Copies the renderer's points into a fresh array and then a new list, so editing the
        /// result leaves the line unchanged.
        /// </summary>
        public List<Vector3> GetControlPoints()
        {
            Vector3[] points = new Vector3[lineRenderer.positionCount];
            lineRenderer.GetPositions(points);
            return new List<Vector3>(points);
        }

        /// <summary>
        /// Uses SetIfChanged, as do both vertex-count setters. The enabled flag, point count, width
        /// and layer setters use Set.
        /// </summary>
        public void SetColor(Color color)
        {
            this.color.SetIfChanged(color);
        }
        /// <summary>
        /// Both ends of the line get the same color.
        /// </summary>
        private void ApplySetColor(Color color)
        {
            lineRenderer.startColor = color;
            lineRenderer.endColor = color;
        }
        public void SetCornervertices(int value)
        {
            cornerVertices.SetIfChanged(value);
        }
        private void ApplyCornerVertices(int value)
        {
            lineRenderer.numCornerVertices = value;
        }

        public void SetEndCapvertices(int value)
        {
            endCapVertices.SetIfChanged(value);
        }
        private void ApplyEndCapVertices(int value)
        {
            lineRenderer.numCapVertices = value;
        }

        public void SetLineWidth(float width)
        {
            this.width.Set(width);
        }
        private void ApplySetWidth(float width)
        {
            lineRenderer.startWidth = width;
        }

        public void SetLayerMask(string value)
        {
            layerMask.Set(value);
        }
        /// <summary>
        /// Applies the layer, looked up by name, to this object and, through the local recursive
        /// function, to every descendant at any depth.
        /// </summary>
        private void ApplyLayerMask(string value)
        {
            void Traverse(GameObject entry)
            {
                entry.layer = LayerMask.NameToLayer(value);
                foreach (Transform child in entry.transform)
                {
                    Traverse(child.gameObject);
                }
            }

            Traverse(gameObject);
        }

        /// <summary>
        /// Positions are the only per-point data. The uint index is cast to int for the
        /// LineRenderer calls.
        /// </summary>
        public override Vector3 GetPosition(uint i)
        {
            return lineRenderer.GetPosition((int)i);
        }
        public override Quaternion GetRotation(uint i)
        {
            return Quaternion.identity;
        }
        public override Vector3 GetScale(uint i)
        {
            return Vector3.one;
        }
        public override void SetPosition(Vector3 pos, uint i)
        {
            lineRenderer.SetPosition((int)i, pos);
        }
        public override void SetRotation(Quaternion rot, uint i)
        {

        }
        public override void SetScale(Vector3 scale, uint i)
        {

        }
    }
}
