/*
 * Mirrors a LineRenderer's points, colours and widths from the owning client to the others.
 * Register creates one network property per value. Once the object is ready, Update on the owner
 * samples the renderer into points and sends them according to updatePolicy, and checks colours
 * and widths every frame. Non-owners apply received values in the property callbacks: they snap
 * the renderer to new points, or, with interpolate on and an unchanged point count, ease towards
 * them each frame.
 */
using System.Collections.Generic;
using TelneMex;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Interactables
{
    [RequireComponent(typeof(LineRenderer))]
    public class NetworkLineSerializer : MonoBehaviour, INetworkBehaviour
    {
        private NetworkObject networkObject;
        private LineRenderer _lineRenderer;
        /// <summary>
        /// Looked up on first access and cached afterwards.
        /// </summary>
        private LineRenderer lineRenderer
        {
            get
            {
                if (_lineRenderer != null)
                    return _lineRenderer;
                    
                _lineRenderer = GetComponent<LineRenderer>();
                return _lineRenderer;
            }
        }


        [Header("Sender Configuration")]
        public UpdatePolicy updatePolicy = UpdatePolicy.OnPointAverageChanged;
        public float fixedUpdateInterval = 0.1f;
        /// <summary>
        /// The distance the mean point must move before a new point list is sent under
        /// OnPointAverageChanged.
        /// </summary>
        public float pointAverageChangeThreshold = 0.00025f;

        [Header("Receiver Configuration (Optional)")]
        public Transform fixedLineOrigin;
        public bool interpolate;

        private List<Vector3> points = new();
        /// <summary>
        /// Latest received points on a receiver, which interpolation moves towards.
        /// </summary>
        private List<Vector3> targetPoints = new();
        /// <summary>
        /// Rate used in the Lerp factor. At 10 with a 0.016 s frame, each step covers 16% of the
        /// remaining distance.
        /// </summary>
        public float interpolationSpeed = 10f;
        
        private NetworkProperty<List<Vector3>> pointsProperty;
        private NetworkProperty<Color> startColorProperty;
        private NetworkProperty<Color> endColorProperty;
        private NetworkProperty<float> startWidthProperty;
        private NetworkProperty<float> endWidthProperty;

        private bool isReady = false;
        
        private float lastUpdateTime;
        /// <summary>
        /// Mean of the last point list sent, used as the baseline for the change threshold.
        /// </summary>
        private Vector3 lastSentAverage;
        
        [Header("Debug")]
        public bool verbose = false;
        
        public enum UpdatePolicy
        {
            Always,
            FixedInterval,
            OnPointAverageChanged
        }

        private void Update()
        {
            if (!isReady) return;

            // Non-owners without interpolation do nothing per frame, because received points are
            // applied in the callback.
            if (!networkObject.IsOwnedByMe() && interpolate)
                ApplyInterpolationUpdate();
            else if (networkObject.IsOwnedByMe())
                EvaluateStateSync();
        }

        public void Register(NetworkObject networkObject)
        {
            this.networkObject = networkObject;
            networkObject.WhenReady(OnReady);

            pointsProperty = new NetworkProperty<List<Vector3>>(OnPointsPropertyChanged, new List<Vector3>());
            networkObject.AddProperty(nameof(pointsProperty), pointsProperty);
            
            startColorProperty = new NetworkProperty<Color>(OnStartColorPropertyChanged, Color.black);
            networkObject.AddProperty(nameof(startColorProperty), startColorProperty);
            
            endColorProperty = new NetworkProperty<Color>(OnEndColorPropertyChanged, Color.black);
            networkObject.AddProperty(nameof(endColorProperty), endColorProperty);
            
            startWidthProperty = new NetworkProperty<float>(OnStartWidthPropertyChanged, 1);
            networkObject.AddProperty(nameof(startWidthProperty), startWidthProperty);
            
            endWidthProperty = new NetworkProperty<float>(OnEndWidthPropertyChanged, 1);
            networkObject.AddProperty(nameof(endWidthProperty), endWidthProperty);
        }

        private void EvaluateStateSync()
        {
            switch (updatePolicy)
            {
                case UpdatePolicy.Always:
                    SyncLinePoints();
                    break;
                case UpdatePolicy.FixedInterval:
                    // For example, with a 0.1 s interval a send happens on the first frame more
                    // than 0.1 s after the send time stored by SyncLinePoints.
                    if (Time.time - lastUpdateTime > fixedUpdateInterval)
                        SyncLinePoints();
                    break;
                case UpdatePolicy.OnPointAverageChanged:
                   // Lines whose points move but keep the same mean are not sent under
                   // this policy.
                   SyncLinePointsIfPointAverageChanged();
                   break; 
            }
            
            // Visual properties are checked every frame regardless of policy, using SetIfChanged.
            SyncLineVisualProperties();
        }

        private void SyncLinePoints(bool updatePoints = true)
        {
            UpdatePoints();
            // The average is stored before sending, so the next threshold check compares against
            // what was just sent.
            lastSentAverage = CalcPointsAverage();
            pointsProperty.Set(points);
            lastUpdateTime = Time.time;
        }

        private void SyncLinePointsIfPointAverageChanged()
        {
            // The new average is compared with the average of the last sent points.
            UpdatePoints();
            var newAverage = CalcPointsAverage();
            // For example, with a threshold of 0.00025, a mean that moved 0.0003 triggers a send
            // and one that moved 0.0002 does not.
            if ((lastSentAverage - newAverage).magnitude > pointAverageChangeThreshold)
                SyncLinePoints(false);
        }

        private void SyncLineVisualProperties()
        {
            startColorProperty.SetIfChanged(lineRenderer.startColor);
            endColorProperty.SetIfChanged(lineRenderer.endColor);
            startWidthProperty.SetIfChanged(lineRenderer.startWidth);
            endWidthProperty.SetIfChanged(lineRenderer.endWidth);
        }

        private void OnReady()
        {
            isReady = true;
            // The owner publishes its current line at once, so receivers start from its state
            // rather than the empty defaults.
            if (networkObject.IsOwnedByMe())
            {
                SyncLinePoints();
                SyncLineVisualProperties();
            }
        }

        private void OnPointsPropertyChanged(List<Vector3> list)
        {
            // Only receivers apply incoming points; the owner's own renderer is the source of the
            // data.
            if (networkObject.IsOwnedByMe()) return;

            if (verbose)
                Debug.Log("Received points: " + list.Count);

            // Interpolation only applies when the point count is unchanged. A different count
            // snaps the renderer, because points and targets must line up index by index.
            var isInterpolating = interpolate && targetPoints.Count == list.Count;
            
            targetPoints.CopyFrom(list);
            
            if (isInterpolating)
            {
                if (verbose)
                    Debug.Log("Waiting for interpolation...");
                return;
            }
            
            SetLineRendererPositions(targetPoints);
        }

        private void OnStartColorPropertyChanged(Color color)
        {
            // Uses the same owner guard as the points callback, so only receivers copy the value
            // onto the renderer.
            if (networkObject.IsOwnedByMe()) return;
            lineRenderer.startColor = color;
        }
        
        private void OnEndColorPropertyChanged(Color color)
        {
            if (networkObject.IsOwnedByMe()) return;
            lineRenderer.endColor = color;
        }

        private void OnStartWidthPropertyChanged(float width)
        {
            if (networkObject.IsOwnedByMe()) return;
            lineRenderer.startWidth = width;
        }
        
        private void OnEndWidthPropertyChanged(float width)
        {
            if (networkObject.IsOwnedByMe()) return;
            lineRenderer.endWidth = width;
        }

        private void ApplyInterpolationUpdate()
        {
            // Each frame moves every applied point part of the way to its target. Writing the
            // result back through SetLineRendererPositions makes the next frame start from it, so
            // the line closes in on the target gradually.
            var newList = new List<Vector3>();
            for(var p = 0; p < points.Count; p++)
                newList.Add(Vector3.Lerp(points[p], targetPoints[p], Time.deltaTime * interpolationSpeed));
            
            if (verbose)
                Debug.Log("Interpolating based on interpolated values... " + newList.Count);

            SetLineRendererPositions(newList);
        }

        private Vector3 CalcPointsAverage()
        {
            var accumulatedPoint = Vector3.zero;
            foreach (var point in points)
                accumulatedPoint += point;
            
            // The mean of the points is returned. An empty line maps to zero, avoiding a
            // division by zero.
            if (points.Count > 0)
                return accumulatedPoint / points.Count;
            
            return Vector3.zero;
        }
        
        private void SetLineRendererPositions(List<Vector3> pointList)
        {
            lineRenderer.positionCount = pointList.Count;

            for (var p = 0; p < pointList.Count; p++)
            {
                var point = pointList[p];
                // The origin override is applied here, so it holds for both snapped and
                // interpolated updates.
                if (fixedLineOrigin != null && p == 0)
                    point = fixedLineOrigin.position;
                
                lineRenderer.SetPosition(p, point);
            }
            
            // Keeps points equal to what the renderer shows, which interpolation uses as its
            // starting values.
            points.CopyFrom(pointList);
        }

        private void UpdatePoints()
        {
            // Resized first so points has one slot per renderer position before the indexed
            // writes.
            points.Resize(lineRenderer.positionCount);
            for (var p = 0; p < lineRenderer.positionCount; p++)
                points[p] = lineRenderer.GetPosition(p);
        }
    }
}
