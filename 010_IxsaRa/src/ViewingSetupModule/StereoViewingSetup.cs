/*
 * Configures a side-by-side stereo rig from inspector values at Start. It fixes the head position,
 * the tracking-space offset, the eye separation, the DTrack port, body id and enabled state, and
 * the child ProjectionScreen pose and size. It gives every child OffAxisProjection a doubled
 * display width and sets a windowed resolution of twice the configured width. The helper setters
 * can also be called later to change one aspect at a time.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Numerics;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using AvailableScreen = UnityEngine.Screen;
using FullScreenMode = UnityEngine.FullScreenMode;
using DTrack;

namespace IxsaRa.ViewingSetupModule
{
    public class StereoViewingSetup : ViewingSetup
    {
        public GameObject trackingSpaceOffsetGO;

        public Vector3 fixedHeadPos = new Vector3(0, 1.7f, 0);
        public float eyeOffset = 0.064f;

        public Vector3 trackingOffsetPos = new Vector3(0, 0, 0);
        public Vector3 trackingOffsetRot = new Vector3(0, 0, 0);
        public Vector3 trackingOffsetScale = new Vector3(1, 1, 1);

        public bool trackingFlag = false;
        public int dtrackPort = 5000;
        public int dtrackBodyID = 0;

        public Vector2 screenSize = new Vector2(3, 2);
        public Vector3 screenPos = new Vector3(0, 1.7f, 1);
        public Vector3 screenRot = new Vector3(0, 0, 0);

        public Vector2Int displaySize = new Vector2Int(3840, 2160);
        public Vector2Int viewportSize = new Vector2Int(3840, 2160);
        public Vector2Int viewportPos = new Vector2Int(0, 0);

        protected override void Awake()
        {
            base.Awake();
        }

        // Start is called before the first frame update
        protected virtual void Start()
        {
            // Sets the starting head position before tracking settings are applied.
            headGO.transform.position = fixedHeadPos;
            SetTrackingSpaceOffset(trackingOffsetPos, trackingOffsetRot, trackingOffsetScale);
            SetEyeOffset(eyeOffset);
            SetDTrackPort(dtrackPort);
            SetDTrackBodyId(dtrackBodyID);
            EnableHeadtracking(trackingFlag);

            ProjectionScreen projScreen = GetComponentInChildren<ProjectionScreen>();

            if (projScreen != null)
            {
                // ProjectionScreen applies the new size in its next Update, when it notices the
                // change.
                projScreen.screenSize = screenSize;
                projScreen.transform.localPosition = screenPos;
                projScreen.transform.localRotation = Quaternion.Euler(screenRot);
            }

            OffAxisProjection[] offAxisProjections = GetComponentsInChildren<OffAxisProjection>();

            foreach (OffAxisProjection oap in offAxisProjections)
            {
                // The display is doubled in width because the two eye views sit side by side; with
                // 3840 px per eye each OffAxisProjection sees 7680, which matches its 0.5 offset
                // for RightCamera.
                oap.displaySize = new Vector2Int(displaySize.x * 2, displaySize.y);
                oap.viewportSize = viewportSize;
                oap.viewportPos = viewportPos;
            }

            AvailableScreen.SetResolution(displaySize.x * 2, displaySize.y, FullScreenMode.Windowed);
        }

        /// <summary>
        /// Each argument left null keeps the current value of that part of the offset transform;
        /// rot is given as Euler angles in degrees.
        /// </summary>
        public void SetTrackingSpaceOffset(Vector3? pos = null, Vector3? rot = null, Vector3? scale = null)
        {
            if (pos != null)
            {
                trackingSpaceOffsetGO.transform.localPosition = pos.GetValueOrDefault();
            }

            if (rot != null)
            {
                trackingSpaceOffsetGO.transform.localRotation = Quaternion.Euler(rot.GetValueOrDefault());
            }

            if (scale != null)
            {
                trackingSpaceOffsetGO.transform.localScale = scale.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Places LeftCamera and RightCamera symmetrically on local x; 0.064 gives -0.032 and
        /// 0.032. Cameras with other names are left unchanged.
        /// </summary>
        public void SetEyeOffset(float eyeOffset)
        {
            Camera[] cams = GetComponentsInChildren<Camera>();

            foreach (Camera cam in cams)
            {
                if (cam.gameObject.name == "LeftCamera")
                {
                    cam.transform.localPosition = new Vector3(eyeOffset * -0.5f, 0, 0);
                }
                else if (cam.gameObject.name == "RightCamera")
                {
                    cam.transform.localPosition = new Vector3(eyeOffset * 0.5f, 0, 0);
                }
            }
        }

        public void SetDTrackBodyId(int value)
        {
            // Passing true also finds inactive receivers, so the rig can be configured before
            // tracking is switched on.
            DTrackReceiver6Dof dtr6d = headGO.GetComponentInChildren<DTrackReceiver6Dof>(true);
            dtr6d.bodyId = value;
        }

        public void EnableHeadtracking(bool flag)
        {
            DTrackReceiver6Dof dtr6d = headGO.GetComponentInChildren<DTrackReceiver6Dof>(true);
            dtr6d.enabled = flag;
        }

        public void SetDTrackPort(int port)
        {
            DTrack.DTrack dt = GetComponentInChildren<DTrack.DTrack>(true);
            dt.listenPort = port;
        }
    }
}
