/*
 * Drives a touch-style pointer for the remote input module by casting a short ray along the
 * object's forward axis and treating a hit within touch distance as a press. Each Update rebuilds
 * the two ray points from the current pose and world scale, then registers with the module. It
 * reads the raycast result the module produced for this provider, turns it into press state, asks
 * the event data to refresh from the remote, and finally clears the per-frame delta. The
 * SelectDown setter records every press or release in SelectDelta, and inRange fires only when hit
 * validity flips.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace Futurus.RemoteInput
{
    public class TouchRemoteInputSender : MonoBehaviour, IRemoteInputProvider
    {
        protected float _maxLength;
        public bool CheckOcclusion { get { return _occlude; } }
        public LayerMask BlockingOcclusionMask { get { return _occludeMask; } }
        public float MaxDistance { get { return _maxLength; } }
        public Vector3[] Points { get { return _points; } }
        /// <summary>
        /// True only when the last raycast hit something and the component is both enabled and on
        /// an active object.
        /// </summary>
        public bool ValidRaycastHit { get { return (_hasHit && gameObject.activeSelf && enabled); } }
        public ButtonDeltaState SelectDelta { get; set; }
        public bool SelectDown
        {
            get
            {
                return _selectDown;
            }
            set
            {
                if (_selectDown != value)
                {
                    _selectDown = value;
#pragma warning disable 0618
                    // Changes are OR-ed into the delta, so a press and a release within one frame
                    // leave both flags set until Update clears it.
                    SelectDelta |= value ? ButtonDeltaState.Pressed : ButtonDeltaState.Released;
#pragma warning restore 0618
                }
            }
        }

        /// <summary>
        /// Goes through the setter, so the toggle is also recorded in SelectDelta; returns the new
        /// state.
        /// </summary>
        public bool ToggleSelect()
        {
            return SelectDown = !SelectDown;
        }

        Transform IRemoteInputProvider.transform
        {
            get { return transform; }
        }

        [SerializeField]
        public float maxLength = .2f;
        [SerializeField]
        public float touchDistance = .055f;

        protected float _touchDistance;
        [SerializeField]
        protected bool _occlude = false;
        [SerializeField]
        protected LayerMask _occludeMask;

        private Vector3 _endpoint = Vector3.zero;
        private Vector3 _endpointNormal = Vector3.zero;
        private Vector3[] _points = new Vector3[2];
        private bool _selectDown = false;
        private bool _hasHit = false;

        RemoteInputModule _cachedRemoteInputModule;

        RemoteInputEventData _cachedEventData;

        public UnityEvent<bool> inRange = new UnityEvent<bool>();

        /// <summary>
        /// Last frame's hit validity, compared against the new result to decide whether inRange
        /// must fire.
        /// </summary>
        bool hasHit = false;

        void OnEnable()
        {
            ValidateProvider();
        }

        void OnDisable()
        {
            _cachedRemoteInputModule?.Deregister(this);
        }

        void Update()
        {
            // Lengths follow the world x scale: maxLength 0.2 at scale 2 gives a 0.4 ray, and
            // touchDistance 0.055 becomes 0.11.
            _maxLength = maxLength * transform.lossyScale.x;
            _touchDistance = touchDistance * transform.lossyScale.x;
            _points[0] = transform.position;
            _points[1] = transform.position + transform.forward * _maxLength;
            _endpoint = _points[1];

            // Geometry is refreshed before validation, so the gizmo ray still follows the object
            // when no module is available.
            if (!ValidateProvider())
                return;

            _cachedEventData = _cachedRemoteInputModule.GetRemoteInputEventData(this);
            UpdateTouch(_cachedEventData.LastRaycastResult);
            // Runs after UpdateTouch so the refreshed event data sees this frame's press state and
            // delta.
            _cachedEventData.UpdateFromRemote();

            // Cleared last so each frame's delta holds only the changes made during that frame.
            SelectDelta = 0;
        }

        void OnDrawGizmos()
        {
            Gizmos.color = Color.white;
            Gizmos.DrawWireSphere(transform.position, _touchDistance);

            // Outside play mode or while disabled, _endpoint is not kept current, so only the
            // plain max-length line is drawn.
            if (!Application.isPlaying || !enabled || !gameObject.activeSelf)
            {
                Gizmos.DrawLine(transform.position, transform.position + transform.forward * _maxLength);
                return;
            }

            Gizmos.color = _hasHit ? Color.red : Color.blue;
            Gizmos.DrawLine(transform.position, _endpoint);
            Gizmos.DrawSphere(_endpoint, 0.01f);
        }

        bool ValidateProvider()
        {
            // Keeps the cached module once found; otherwise the current input module is cast,
            // which gives null when it is not a RemoteInputModule.
            _cachedRemoteInputModule = _cachedRemoteInputModule != null ? _cachedRemoteInputModule : EventSystem.current.currentInputModule as RemoteInputModule;
            _cachedRemoteInputModule?.SetRegistration(this);
            return _cachedRemoteInputModule != null;
        }

        void UpdateTouch(RaycastResult raycast)
        {
            if (raycast.isValid != hasHit)
            {
                inRange.Invoke(raycast.isValid);
            }
            hasHit = raycast.isValid;
            _hasHit = hasHit;

            if (!hasHit)
            {
                SelectDown = false;
                return;
            }

            // A hit inside the ray but beyond touch distance counts as hover: at scale 1 a hit at
            // 0.1 is in range but not pressed, while one at 0.05 presses.
            SelectDown = raycast.distance <= _touchDistance;
        }
    }
}
