/*
 * Draws the point lists from an FBGSReceiver on the same object as a LineRenderer line, replacing
 * every position each time a new list arrives. Start finds or adds the receiver and renderer,
 * connects the receiver and subscribes OnDataReceived. The static CreateFromConfiguration builds a
 * draggable sphere handle with a child that carries the receiver, this component and a
 * LineRenderer. It wires the handle's drag events to OnDraggingStartStopEvent, which posts the
 * child's world pose to the Database when one exists in the scene.
 */
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using UnityEngine;
using IxsaRa.Database;
using DebugLog = UnityEngine.Debug;
using IxsaRa.Core;
using UnityEngine.Events;

namespace Branoza
{
    public class FBGSVisualization : MonoBehaviour
    {
        public float lineWidth = 0.05f;

        private FBGSReceiver receiver;
        private LineRenderer lineRenderer;
        /// <summary>
        /// Stays null when no Database is in the scene, and saving in OnDraggingStartStopEvent is
        /// then skipped.
        /// </summary>
        private Database db;

        void Start()
        {
            receiver = GetComponent<FBGSReceiver>();
            if (receiver == null)
            {
                receiver = gameObject.AddComponent<FBGSReceiver>();
            }
            UnityEngine.Debug.Log("FBGSVisualization: Start(), lineWidth " + lineWidth);
            receiver.Connect();

            lineRenderer = this.gameObject.GetComponent<LineRenderer>();
            if (lineRenderer == null)
            {
                lineRenderer = this.gameObject.AddComponent<LineRenderer>();
            }

            lineRenderer.startColor = Color.green;
            lineRenderer.endColor = Color.red;
            lineRenderer.startWidth = lineWidth;
            lineRenderer.endWidth = lineWidth;
            lineRenderer.numCornerVertices = 5;
            lineRenderer.numCapVertices = 5;
            // Points are taken in this object's local space, so the parent's pose and the scale
            // set on this object both apply to the drawn line.
            lineRenderer.useWorldSpace = false;
            lineRenderer.material = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply"));

            db = FindFirstObjectByType<Database>();
            UnityEngine.Debug.Log("FBGS: Database: " + db?.ToString());

            receiver.OnDataReceived.AddListener(OnDataReceived);
        }

        /// <summary>
        /// Calling this before Start also works, because Start reads lineWidth when it sets up the
        /// renderer.
        /// </summary>
        public void SetLineWidth(float w)
        {
            lineWidth = w;
            if (lineRenderer != null)
            {
                lineRenderer.startWidth = lineRenderer.endWidth = lineWidth;
            }
        }

        private void OnDataReceived(List<Vector3> coordinates)
        {
            // positionCount is set first so SetPositions fills exactly the received points. A
            // shorter list drops the old tail, and an empty list draws nothing.
            lineRenderer.positionCount = coordinates.Count;

            lineRenderer.SetPositions(coordinates.ToArray());
        }

        public static GameObject CreateFromConfiguration(VisualizationObjectDescription v, Transform parent)
        {
            // Create a parent GameObject
            GameObject parentObject = new GameObject("FBGS");
            // The pose is set while the object has no parent, and SetParent keeps the world pose
            // by default, so v.pos and v.rot end up as world values rather than offsets from
            // parent.
            parentObject.transform.localPosition = v.pos;
            parentObject.transform.localEulerAngles = v.rot;
            parentObject.transform.SetParent(parent);

            // Create a child with mesh and renderer
            GameObject meshObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            meshObject.name = "IntersectionGeo";
            DebugLog.Log("FBGS HandleScale " + v.handleScale);
            meshObject.transform.localScale = new Vector3(v.handleScale, v.handleScale, v.handleScale);
            // Passing false keeps the local scale, so the sphere is v.handleScale relative to the
            // parent.
            meshObject.transform.SetParent(parentObject.transform, false);

            MeshRenderer meshRenderer = meshObject.GetComponent<MeshRenderer>();

            // Set a semi-transparent grey color
            Material blueMaterial = meshRenderer.material;
            blueMaterial.color = new Color(0.5f, 0.5f, 0.5f, 0.5f); // Semi-transparent
            // Set the rendering mode to Transparent
            blueMaterial.SetFloat("_Mode", 3); // Transparent mode
            blueMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            blueMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            blueMaterial.SetInt("_ZWrite", 0);
            blueMaterial.DisableKeyword("_ALPHATEST_ON");
            blueMaterial.EnableKeyword("_ALPHABLEND_ON");
            blueMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            blueMaterial.renderQueue = 3000; // Transparent queue

            // Make draggable and visible to cursors
            var draggingManager = ObjectDraggingManager.instance;
            // The handle, ray interactable, raycast registration and the trigger on the sphere all
            // target the parent, so dragging the sphere moves the whole object, the wire child
            // included.
            var handle = draggingManager.AddDragHandle(parentObject, "", networkName: parentObject.name + "_NTLO");
            var interactable = ObjectDraggingManager.instance.AddIxsaRaRayInteractable(parentObject);
            interactable.draggingStartStopEvent.AddListener(handle.OnDraggingStartStopEvent);
            ObjectDraggingManager.instance.AddDragTrigger(meshObject, interactable);
            CameraRaycastObjectRegistration.instance.RegisterObject(parentObject);

            // Create a second child with what is needed for the Wire script
            GameObject wireObject = new GameObject(v.name);
            if (parentObject.transform != null)
            {
                wireObject.transform.SetParent(parentObject.transform, false);
            }
            wireObject.transform.localScale = v.scale;

            // Add components to the second child
            var recv = wireObject.AddComponent<FBGSReceiver>();
            recv.serverAddress = v.url;
            recv.divisor = v.divisor;
            var viz = wireObject.AddComponent<FBGSVisualization>();
            viz.lineWidth = v.lineWidth;

            // The drag event reaches the component on the child, so the saved pose is the child's
            // world pose, which follows the dragged parent.
            interactable.draggingStartStopEvent.AddListener(viz.OnDraggingStartStopEvent);

            // This is added before the components' Start runs, so Start picks up this LineRenderer
            // rather than adding another.
            wireObject.AddComponent<LineRenderer>();

            return wireObject;
        }

        public void OnDraggingStartStopEvent(bool started)
        {
            // Only the end of a drag (started is false) saves.
            if (!started && db != null) {
                var sceneID = SceneManager.instance.GetActiveSceneID();
                DebugLog.Log("FBGS Handle: Stop dragging. Save to DB!");
                var transformHandler = new QuickTransformSerializationHack();
                transformHandler.pos = transform.position;
                transformHandler.rot = transform.rotation.eulerAngles;
                // The reply is only logged, and the local transform is left as it is even on
                // error.
                db.AccessPost<QuickTransformSerializationHack, QuickTransformSerializationHack>($"/scenes/{sceneID}/update/fbgs/", transformHandler, (t, error) =>
                {
                    DebugLog.Log($"FBGS Handle saved, error?: {error}");
                });
            }
        }

        private class QuickTransformSerializationHack
        {
            public Vector3 pos;
            public Vector3 rot;
        }
    }
}
