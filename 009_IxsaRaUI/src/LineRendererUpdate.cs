/*
 * Each frame, while both anchor and lineRenderer are set, draws a two-point line from the anchor
 * to whichever object in annotationIntersectionPoint lies nearest to it. When no candidate is
 * found, the line ends at this object's own position instead. Start falls back to a LineRenderer
 * on the same object when none is assigned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.UI
{
    public class LineRendererUpdate : MonoBehaviour
    {
        public LineRenderer lineRenderer;
        public GameObject anchor;
        public List<GameObject> annotationIntersectionPoint;
        private Vector3 lastPosition;
        private Vector3 anchorLastPosition;
        // Start is called before the first frame update
        void Start()
        {
            if (lineRenderer == null)
            {
                lineRenderer = GetComponent<LineRenderer>();
            }
            lastPosition = transform.position;

        }

        // Update is called once per frame
        void Update()
        {
            if (anchor && lineRenderer)
            {
                UpdateLineRenderer();
            }
        }

        /// <summary>
        /// Linear scan by distance from the anchor; the strict comparison keeps the earlier item on
        /// ties, e.g. two points both 2 units away return the first. An empty list returns null.
        /// </summary>
        private GameObject GetClosedEndPoint()
        {
            GameObject mCurrentGameObject = null;
            float mDistance = Mathf.Infinity;
            foreach (var item in annotationIntersectionPoint)
            {
                float mDist = Vector3.Distance(anchor.transform.position, item.transform.position);
                if (mDistance > mDist)
                {
                    mDistance = mDist;
                    mCurrentGameObject = item;
                }
            }
            return mCurrentGameObject;
        }

        private void UpdateLineRenderer()
        {
            var mGameObject = GetClosedEndPoint();

            Vector3[] positions = new Vector3[2];
            lineRenderer.positionCount = 2;
            positions[0] = anchor.transform.position;
            positions[1] = mGameObject != null ? mGameObject.transform.position : transform.position;

            lineRenderer.SetPositions(positions);
            lastPosition = transform.position;
            anchorLastPosition = anchor.transform.position;
        }
    }
}
