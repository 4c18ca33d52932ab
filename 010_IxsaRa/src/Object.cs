/*
 * Two networked scene objects: a primitive shape and a line. Each keeps its state in
 * NetworkProperty fields, built with an Apply callback and registered by name in Awake before
 * base.Awake runs. Public Set methods only write to a property; the Unity objects change in the
 * matching Apply callback. The primitive creates its child shape only when its type is applied.
 * The line reads its points back from its LineRenderer, so AddControlPoint builds on whatever was
 * last applied.
 */
using TelneMex;
using System.Collections.Generic;
using UnityEngine;
using LayerControl;

namespace IxsaRa
{
    namespace ViewingSetupModule
    {
        public class NetworkGeometryPrimitive : NetworkWorldspaceTransformObject
        {
            private NetworkProperty<bool> enabledFlag;
            private NetworkProperty<PrimitiveType> primitiveType;
            private NetworkProperty<string> materialPath;
            private NetworkProperty<string> layerMask;
            private NetworkProperty<Color> color;
            private NetworkProperty<bool> colliderEnabledFlag;

            /// <summary>
            /// Created by ApplyPrimitiveType and null until then. The color, material, layer and
            /// collider Apply methods do nothing while it is null.
            /// </summary>
            private GameObject primitiveGO;

            protected override void Awake()
            {
                enabledFlag = new NetworkProperty<bool>(ApplyEnabledFlag);
                primitiveType = new NetworkProperty<PrimitiveType>(ApplyPrimitiveType);
                materialPath = new NetworkProperty<string>(ApplySetMaterialPath);
                layerMask = new NetworkProperty<string>(ApplyLayerMask);
                color = new NetworkProperty<Color>(ApplySetColor);
                colliderEnabledFlag = new NetworkProperty<bool>(ApplyColliderEnabledFlag);

                AddProperty("enabledFlag", enabledFlag);
                AddProperty("primitiveType", primitiveType);
                AddProperty("materialPath", materialPath);
                AddProperty("layerMask", layerMask);
                AddProperty("color", color);
                AddProperty("colliderEnabledFlag", colliderEnabledFlag);

                base.Awake();
            }

            public void InitPrimitive(PrimitiveType primitiveType)
            {
                this.primitiveType.Set(primitiveType);
            }

            /// <summary>
            /// Replaces any previous shape; DestroyImmediate removes it at once, before the new one
            /// is made. SetParent with false keeps the new primitive's local pose, so it sits at
            /// this object's origin. Earlier color, material, layer and collider settings are not
            /// reapplied to the new shape.
            /// </summary>
            private void ApplyPrimitiveType(PrimitiveType primitiveType)
            {
                if (primitiveGO != null)
                {
                    DestroyImmediate(primitiveGO);
                }

                primitiveGO = GameObject.CreatePrimitive(primitiveType);
                primitiveGO.transform.SetParent(transform, false);
            }

            public void SetEnabledFlag(bool flag)
            {
                enabledFlag.Set(flag);
            }

            /// <summary>
            /// Toggles this whole object, not just the shape.
            /// </summary>
            private void ApplyEnabledFlag(bool flag)
            {
                gameObject.SetActive(flag);
            }

            public void SetColor(Color color)
            {
                this.color.Set(color);
            }

            private void ApplySetColor(Color color)
            {
                if (primitiveGO != null)
                {
                    // Reading .material gives the renderer its own material instance, so the color
                    // affects only this primitive.
                    primitiveGO.GetComponentInChildren<MeshRenderer>().material.color = color;
                }
            }

            public void SetMaterialPath(string value)
            {
                materialPath.Set(value);
            }

            private void ApplySetMaterialPath(string value)
            {
                if (primitiveGO != null)
                {
                    // The path is resolved by Resources.Load, relative to a Resources folder and
                    // without a file extension.
                    primitiveGO.GetComponentInChildren<MeshRenderer>().material = Resources.Load<Material>(value);
                }
            }

            public void SetLayerMask(string value)
            {
                layerMask.Set(value);
            }

            private void ApplyLayerMask(string value)
            {
                // value is used as a layer name. The recursive walk gives the shape and all its
                // descendants that layer.
                void Traverse(GameObject entry)
                {
                    entry.layer = LayerMask.NameToLayer(value);

                    foreach (Transform child in entry.transform)
                    {
                        Traverse(child.gameObject);
                    }
                }

                if (primitiveGO != null)
                {
                    Traverse(primitiveGO);
                }
            }

            public void SetColliderEnabledFlag(bool flag)
            {
                colliderEnabledFlag.Set(flag);
            }

            private void ApplyColliderEnabledFlag(bool flag)
            {
                if (primitiveGO != null)
                {
                    // The collider is looked up on the shape itself, where CreatePrimitive placed
                    // it.
                    primitiveGO.GetComponent<Collider>().enabled = flag;
                }
            }

            /// <summary>
            /// Writes the transform directly, not through any of this class's properties. Position
            /// and rotation are in world space, scale is local. A null argument leaves that part
            /// unchanged; for example, SetTransform(rot: q) changes only the rotation.
            /// </summary>
            public void SetTransform(Vector3? pos = null, Quaternion? rot = null, Vector3? scale = null)
            {
                if (pos != null)
                {
                    transform.position = pos.Value;
                }

                if (rot != null)
                {
                    transform.rotation = rot.Value;
                }

                if (scale != null)
                {
                    transform.localScale = scale.Value;
                }
            }
        }

        public class NetworkLineRenderer : NetworkObject
        {
            private NetworkProperty<bool> enabledFlag;
            private NetworkProperty<List<Vector3>> points;
            private NetworkProperty<string> layerMask;
            private NetworkProperty<float> width;
            private NetworkProperty<Color> color;

            /// <summary>
            /// Taken from this same GameObject in Awake and used by every Apply method and by the
            /// point readers.
            /// </summary>
            private LineRenderer lineRenderer;

            protected override void Awake()
            {
                lineRenderer = GetComponent<LineRenderer>();

                enabledFlag = new NetworkProperty<bool>(ApplyEnabledFlag);
                AddProperty("enabledFlag", enabledFlag);

                points = new NetworkProperty<List<Vector3>>(ApplySetControlPointList);
                AddProperty("points", points);

                layerMask = new NetworkProperty<string>(ApplyLayerMask);
                AddProperty("layerMask", layerMask);

                width = new NetworkProperty<float>(ApplySetWidth);
                AddProperty("width", width);

                color = new NetworkProperty<Color>(ApplySetColor);
                AddProperty("color", color);

                base.Awake();
            }

            public void SetEnabledFlag(bool flag)
            {
                enabledFlag.Set(flag);
            }

            private void ApplyEnabledFlag(bool flag)
            {
                gameObject.SetActive(flag);
            }

            public void ClearControlPoints()
            {
                SetControlPointList(new List<Vector3>());
            }

            /// <summary>
            /// Appends pos to the points the renderer currently shows and sends the whole list
            /// through SetControlPointList. For example, 2 rendered points become a list of 3, with
            /// pos last.
            /// </summary>
            public void AddControlPoint(Vector3 pos)
            {
                // Get and resize position buffer.
                var positions = new Vector3[lineRenderer.positionCount];
                lineRenderer.GetPositions(positions);
                System.Array.Resize(ref positions, positions.Length + 1);

                // Set new point.
                positions[positions.Length - 1] = pos;
                SetControlPointList(new List<Vector3>(positions));
            }

           public void SetControlPointList(List<Vector3> list)
            {
                points.Set(list);
            }

            private void ApplySetControlPointList(List<Vector3> list)
            {
                // positionCount is set first so that the renderer holds exactly list.Count points,
                // dropping any leftover old ones.
                lineRenderer.positionCount = list.Count;
                lineRenderer.SetPositions(list.ToArray());
            }

            /// <summary>
            /// Returns a fresh copy; editing it changes nothing until the copy is passed to
            /// SetControlPointList.
            /// </summary>
            public List<Vector3> GetControlPoints()
            {
                // Get position buffer.
                var positions = new Vector3[lineRenderer.positionCount];
                lineRenderer.GetPositions(positions);

                return new List<Vector3>(positions);
            }

            public void SetColor(Color color)
            {
                this.color.Set(color);
            }

            private void ApplySetColor(Color color)
            {
                // Reading .material creates a material instance for this renderer.
                lineRenderer.material.color = color;
            }

            public void SetLineWidth(float width)
            {
                this.width.Set(width);
            }

            private void ApplySetWidth(float width)
            {
                // Only startWidth is set; endWidth keeps whatever value it already had.
                lineRenderer.startWidth = width;
            }

            public void SetLayerMask(string value)
            {
                layerMask.Set(value);
            }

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

                // The walk starts at this object itself, so the line and all its descendants take
                // the layer, unlike the primitive, where the walk starts at its child shape.
                Traverse(gameObject);
            }
        }
    }
}
