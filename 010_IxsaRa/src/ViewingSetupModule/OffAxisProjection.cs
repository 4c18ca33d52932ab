/*
 * Gives a stereo eye camera an off-axis (asymmetric) frustum through a ProjectionScreen and places
 * its viewport in one half of a side-by-side display. LateUpdate recomputes the viewport, the
 * projection and the camera rotation only when this transform reports a change. It then clears
 * hasChanged, so the rotation it writes itself does not cause a recompute every frame.
 */
using UnityEngine;

namespace IxsaRa.ViewingSetupModule
{
    public class OffAxisProjection : MonoBehaviour
    {
        public ProjectionScreen screen;

        public Vector2Int displaySize = new Vector2Int(7680, 2160);
        public Vector2Int viewportSize = new Vector2Int(3840, 2160);
        public Vector2Int viewportPos = new Vector2Int(0, 0);

        private Vector3 eyePos;

        private Camera cam;

        void Start()
        {
            cam = GetComponent<Camera>();

            // Forces the first LateUpdate to compute the projection even if the transform has not
            // moved.
            transform.hasChanged = true;
        }

        void LateUpdate()
        {
            if (transform.hasChanged)
            {
                UpdateViewportSettings();
                CalcProjection();

                // compensate head rotation using conjugate of the head rotation
                transform.localRotation = Quaternion.Inverse(transform.parent.localRotation) * screen.transform.localRotation;

                transform.hasChanged = false;
            }
        }

        /// <summary>
        /// Example: a 3840 px viewport on a 7680 px display gives a width of 0.5; RightCamera is
        /// shifted by a further 0.5 into the right half, and any other camera name keeps x at 0.
        /// </summary>
        private void UpdateViewportSettings()
        {
            Rect r = new Rect();

            r.width = (float)viewportSize.x / displaySize.x;
            r.height = (float)viewportSize.y / displaySize.y;

            if(gameObject.name == "LeftCamera")
            {
                r.x = (float)viewportPos.x / displaySize.x;
            }
            else if (gameObject.name == "RightCamera")
            {
                r.x = (float)viewportPos.x / displaySize.x + 0.5f;
            }

            r.y = (float)viewportPos.y / displaySize.y;

            cam.rect = r;
        }

        private void CalcProjection()
        {
            eyePos = transform.position;

            // Moves the eye into the screen's local space and negates it, so the eye-to-screen
            // distance becomes positive z. The frustum edges below are scaled by similar triangles
            // onto the near plane. Example: with the eye at (0, 0, 2), near 0.1 and a 3 m wide
            // screen, left is 0.05 × -1.5 = -0.075 and right is 0.075.
            Vector3 localEyePos = (Vector3)(screen.transform.worldToLocalMatrix * new Vector4(eyePos.x, eyePos.y, eyePos.z, 1));
            localEyePos *= -1;   // convert to back-facing cs

            float n = cam.nearClipPlane; // near
            float f = cam.farClipPlane; // far

            float l = (n / localEyePos.z) * (localEyePos.x - (screen.screenSize.x * 0.5f));   // left
            float r = (n / localEyePos.z) * (localEyePos.x + (screen.screenSize.x * 0.5f));   // right
            float b = (n / localEyePos.z) * (localEyePos.y - (screen.screenSize.y * 0.5f));   // bottom
            float t = (n / localEyePos.z) * (localEyePos.y + (screen.screenSize.y * 0.5f));   // top

            Matrix4x4 p = Matrix4x4.Frustum(l, r, b, t, n, f);

            cam.projectionMatrix = p;
        }
    }
}
