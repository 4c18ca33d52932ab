/*
 * Moves a camera along pairs of Cinemachine smooth paths: one path carries the camera position,
 * the other the point it looks at, and two dolly carts ride them at the same speed and index.
 * InitCameraMovement must run first, because it creates the carts before it attaches a brain and
 * virtual camera that follow them. Paths live in parallel lists, where the same index in each list
 * forms one pair. SelectPath puts a pair on the carts, and keyframes are waypoints edited in both
 * members at once. While the brain is enabled, Update turns cart motion into keyframe, loop and
 * end events, and GeneratePath and SetCameraPath map pairs to and from CameraPath.
 */
using System;
using UnityEngine;
using Unity.Cinemachine;
using UnityEngine.Events;
using System.Collections.Generic;

namespace IxsaRa.CameraExtensions
{
    // Camera Movement Controller
    public class CameraMovementController : MonoBehaviour
    {
        // Cinemachine components
        List<CinemachineSmoothPath> posDollyPaths = new List<CinemachineSmoothPath>();
        List<CinemachineSmoothPath> aimDollyPaths = new List<CinemachineSmoothPath>();

        // Input values
        GameObject cameraObj;
        /// <summary>
        /// How far ahead of the camera, along its forward axis, GenerateKeyframe places the aim
        /// point of a new keyframe.
        /// </summary>
        [SerializeField] float focusDistance = 2f;

        // Cinemachine Brain
        CinemachineBrain cameraBrain;
        CinemachineVirtualCamera virtualCamera;
        /// <summary>
        /// Both carts use path units, so an integer cart position is exactly a waypoint index; the
        /// keyframe logic depends on this.
        /// </summary>
        CinemachineDollyCart posDollyCart, aimDollyCart;
        CinemachineSmoothPath selectedPosDollyPath, selectedAimDollyPath;

        // Player values
        float speed = 0;
        /// <summary>
        /// Stored only for JSON round-trips; it does not affect movement.
        /// </summary>
        string pathName = "";
        int keyframeCount = 0;

        // Event system
        public UnityEvent movementStarted = new UnityEvent();
        public UnityEvent movementPaused = new UnityEvent();
        public UnityEvent movementEnded = new UnityEvent();
        public UnityEvent<float> camSpeedChanged = new UnityEvent<float>();
        public UnityEvent loopReached = new UnityEvent();
        public UnityEvent endReached = new UnityEvent();
        public UnityEvent<bool> pathLoopedChanged = new UnityEvent<bool>();
        public UnityEvent<int> keyframeCountChanged = new UnityEvent<int>();
        public UnityEvent<int> keyframeReached = new UnityEvent<int>();
        public UnityEvent selectedPathChanged = new UnityEvent();
        public UnityEvent brainUpdated = new UnityEvent();

        // Last position to calculate if loop reached
        float lastPos = 0;
        /// <summary>
        /// Starts true so that no end event fires before any movement has happened.
        /// </summary>
        bool endReachedEventDone = true;
        /// <summary>
        /// Index of the keyframe the carts are at or just past; -1 means the selected path has no
        /// keyframes.
        /// </summary>
        int currentKeyframe = -1;

        private void Awake()
        {
            // The listener ignores which brain updated, so brainUpdated is raised after every
            // Cinemachine camera update, not just this controller's.
            CinemachineCore.CameraUpdatedEvent.AddListener((CinemachineBrain g) =>
            {
                this.brainUpdated.Invoke();
            });
        }

        private void Update()
        {
            // Events are only tracked while the brain is enabled, which EnableMovementController
            // controls.
            if (this.GetMovemetActive())
            {
                this.CheckPathEndReached();
                this.CheckKeyframeReached();
            }
        }

        #region Player Settings

        /// <summary>
        /// Keyframe index comes from truncating the cart position: at 2.7 path units the carts are
        /// between waypoints 2 and 3, so keyframe 2 is reported. The event fires only when this
        /// integer changes, not every frame.
        /// </summary>
        private void CheckKeyframeReached()
        {
            if (this.posDollyCart == null)
            {
                return;
            }

            // Is keyframe/spline reached (int, not float, is keyframe reached)
            int keyframeReached = (int)this.posDollyCart.m_Position;

            // Is the keyframe different?
            if (keyframeReached == this.currentKeyframe)
            {
                return;
            }

            // Set the current keyframe
            this.currentKeyframe = keyframeReached;

            // Event system
            this.keyframeReached.Invoke(this.currentKeyframe);
        }

        /// <summary>
        /// After the delete, currentKeyframe still holds the old index, which now names the
        /// following waypoint. JumpToPrevKeyframe with distance 0 then goes to that index if the
        /// cart is past its integer position, or else one step back.
        /// </summary>
        public void DeleteCurrentKeyframe()
        {
            // Delete the current keyframe
            this.DeleteKeyframe(this.currentKeyframe);

            // Jump to prev keyframe
            this.JumpToPrevKeyframe();

            // Disable Movement Controller if there are no keyframes
            if (this.GetKeyframeCount() == 0)
            {
                this.EnableMovementController(false);
                this.EndMovement();
                this.ClearKeyframes();
            }
        }

        /// <summary>
        /// On a looped path the index wraps: with 4 keyframes, 3 goes to 0. Otherwise it clamps at
        /// the last keyframe. From -1 it goes to 0.
        /// </summary>
        public void JumpToNextkeyframe()
        {
            if (this.keyframeCount == 0)
            {
                return;
            }

            // Jump to the next keyframe
            int nextKeyframe;
            if (this.GetSelectedPathLooped())
            {
                nextKeyframe = (this.currentKeyframe + 1) % this.keyframeCount;
            }
            else
            {
                nextKeyframe = Mathf.Min(this.currentKeyframe + 1, this.keyframeCount - 1);
            }
            this.JumpToKeyframe(nextKeyframe);
        }

        /// <summary>
        /// Behaves like a media "previous" button. If the cart is more than distance path units
        /// past the current keyframe, it returns to the start of that keyframe. Otherwise it steps
        /// back one. Example: at 2.4 with distance 0.3 it returns to 2; at 2.1 it goes to 1.
        /// </summary>
        public void JumpToPrevKeyframe(float distance = 0)
        {
            // Jump to the prev keyframe
            int prevKeyframe;
            if (this.posDollyCart.m_Position - this.currentKeyframe > distance)
            {
                prevKeyframe = this.currentKeyframe;
                this.JumpToKeyframe(prevKeyframe);
                return;
            }

            if (this.GetSelectedPathLooped())
            {
                prevKeyframe = this.currentKeyframe - 1;
                // Looped paths wrap from the first keyframe to the last.
                if (prevKeyframe < 0)
                {
                    prevKeyframe = this.keyframeCount - 1;
                }
            }
            else
            {
                prevKeyframe = Mathf.Max(this.currentKeyframe - 1, 0);
            }
            this.JumpToKeyframe(prevKeyframe);
        }

        /// <summary>
        /// Indices outside the selected position path are ignored. Because the carts use path
        /// units, setting both positions to the integer index puts them exactly on the matching
        /// waypoints.
        /// </summary>
        private void JumpToKeyframe(int index)
        {
            if (index >= this.selectedPosDollyPath.m_Waypoints.Length || index < 0)
            {
                return;
            }

            // posDollyCart must be equal to the keyframe (int)
            this.posDollyCart.m_Position = index;
            this.aimDollyCart.m_Position = index;
            this.currentKeyframe = index;

            // Event system
            this.keyframeReached.Invoke(this.currentKeyframe);
        }

        /// <summary>
        /// Leaves pos and rot unchanged when the index is out of range. Otherwise rot looks from
        /// the position waypoint toward the matching aim waypoint with world up, using the
        /// coordinates as stored in the waypoints.
        /// </summary>
        public void GetTransformAtKeyframe(int index, ref Vector3 pos, ref Quaternion rot)
        {
            if (index >= this.selectedPosDollyPath.m_Waypoints.Length || index < 0)
            {
                return;
            }

            pos = this.selectedPosDollyPath.m_Waypoints[index].position;
            Vector3 aimTarget = this.selectedAimDollyPath.m_Waypoints[index].position;
            rot = Quaternion.LookRotation(aimTarget - pos, Vector3.up);
        }

        /// <summary>
        /// On a looped path the position drops when moving forward, or rises when moving backward,
        /// only on a wrap, so each wrap raises loopReached once. On an open path a cart that has
        /// speed but did not move is pinned at an end, and endReached fires once until the cart
        /// moves again.
        /// </summary>
        private void CheckPathEndReached()
        {
            if (this.selectedPosDollyPath == null || this.posDollyCart == null)
            {
                return;
            }

            if (this.selectedPosDollyPath.Looped)
            {
                // Example: speed 1, lastPos 3.9, position 0.1 means the cart passed the loop
                // point.
                if (this.posDollyCart.m_Speed > 0 && this.lastPos > this.posDollyCart.m_Position)
                {
                    // Loop reached
                    this.loopReached.Invoke();
                }
                else if (this.posDollyCart.m_Speed < 0 && this.lastPos < this.posDollyCart.m_Position)
                {
                    // Loop reached
                    this.loopReached.Invoke();
                }
                this.lastPos = this.posDollyCart.m_Position;
            }
            else
            {
                // Check Path - Reached end
                if (this.posDollyCart.m_Position == this.lastPos && this.posDollyCart.m_Speed != 0)
                {
                    // Event system once
                    if (!this.endReachedEventDone)
                    {
                        this.endReached.Invoke();
                    }
                    this.endReachedEventDone = true;
                }
                else
                {
                    this.endReachedEventDone = false;
                }

                // lastPos is held while paused so that a stop is not mistaken for a stall.
                if (this.lastPos != this.posDollyCart.m_Position && this.posDollyCart.m_Speed != 0)
                {
                    this.lastPos = this.posDollyCart.m_Position;
                }
            }
        }

        /// <summary>
        /// The carts must exist before InitCinemachineCameraComponent, because a newly added
        /// virtual camera takes their transforms as Follow and LookAt targets.
        /// </summary>
        public void InitCameraMovement(GameObject newCameraObj)
        {
            this.cameraObj = newCameraObj;
            this.InitPosDolly();
            this.InitAimDolly();
            this.InitCinemachineCameraComponent(this.cameraObj);
        }

        public GameObject GetCameraObj()
        {
            return this.cameraObj;
        }

        /// <summary>
        /// Changing speed while moving reapplies it at once through StartMovement. While paused or
        /// ended, the value is only stored until the next StartMovement.
        /// </summary>
        public void SetSpeed(float newSpeed)
        {
            this.speed = newSpeed;

            // Event system
            this.camSpeedChanged.Invoke(this.speed);

            // Apply new speed
            if (this.IsStarted())
            {
                this.StartMovement();
            }
        }

        public float GetSpeed()
        {
            return this.speed;
        }

        /// <summary>
        /// Both carts get the same speed, so the position and aim carts stay at the same path
        /// position and keyframe.
        /// </summary>
        public void StartMovement()
        {
            if (this.posDollyCart == null || this.aimDollyCart == null)
            {
                return;
            }

            // Change posDolly and aimDolly speed
            this.posDollyCart.m_Speed = this.speed;
            this.aimDollyCart.m_Speed = this.speed;

            // Event system
            this.movementStarted.Invoke();
        }

        public void PauseMovement()
        {
            // Check if posDolly and aimDolly are not null
            if (this.posDollyCart == null || this.aimDollyCart == null)
            {
                return;
            }

            // Change posDolly and aimDolly speed
            this.posDollyCart.m_Speed = 0;
            this.aimDollyCart.m_Speed = 0;

            // Event system
            this.movementPaused.Invoke();
        }

        /// <summary>
        /// Unlike PauseMovement, this also rewinds both carts and the end-detection state to the
        /// start of the path.
        /// </summary>
        public void EndMovement()
        {
            // Check if posDolly and aimDolly are not null
            if (this.posDollyCart == null || this.aimDollyCart == null)
            {
                return;
            }

            // Change posDolly and aimDolly speed
            this.posDollyCart.m_Speed = 0;
            this.aimDollyCart.m_Speed = 0;

            // Reset posDolly and aimDolly position
            this.posDollyCart.m_Position = 0;
            this.aimDollyCart.m_Position = 0;

            // Last position + end reached done
            this.lastPos = 0;
            this.endReachedEventDone = true;

            // Event system
            this.movementEnded.Invoke();
        }

        /// <summary>
        /// Judged only by the position cart's speed, so a negative speed also counts as started.
        /// </summary>
        public bool IsStarted()
        {
            // Check if posDolly is not null
            if (this.posDollyCart == null)
            {
                return false;
            }

            return this.posDollyCart.m_Speed != 0;
        }

        public void LoopSelectedPath(bool looped)
        {
            // Check if the two paths are not null
            if (this.selectedPosDollyPath == null || this.selectedAimDollyPath == null)
            {
                return;
            }

            this.selectedPosDollyPath.m_Looped = looped;
            this.selectedAimDollyPath.m_Looped = looped;

            // Event system
            this.pathLoopedChanged.Invoke(looped);
        }

        /// <summary>
        /// Reports looped only when both members of the selected pair are looped; with no selected
        /// pair it reports false.
        /// </summary>
        public bool GetSelectedPathLooped()
        {
            if (this.selectedPosDollyPath == null || this.selectedAimDollyPath == null)
            {
                return false;
            }

            return this.selectedPosDollyPath.m_Looped && this.selectedAimDollyPath.m_Looped;
        }

        public int GetKeyframeCount()
        {
            return this.keyframeCount;
        }
        
        /// <summary>
        /// Enabling needs a brain and a selected pair whose paths both have waypoints. The virtual
        /// camera lens is copied from the Camera first, so the view keeps its field of view and
        /// clip planes when Cinemachine takes over.
        /// </summary>
        public void EnableMovementController(bool active)
        {
            // Check if the cameraBrain is not null
            if (this.cameraBrain == null)
            {
                return;
            }

            // Enable the camera movement
            if (active)
            {
                // Check if posDolly and aimDolly are not 0
                if (this.selectedAimDollyPath.m_Waypoints.Length == 0)
                {
                    return;
                }
                if (this.selectedPosDollyPath.m_Waypoints.Length == 0)
                {
                    return;
                }

                // Init virtual camera parameter based in Camera Component
                this.InitCameraParameter();

                // Enable cinemachine camera component
                this.cameraBrain.enabled = true;
                return;
            }

            // Disable cinemachine camera component
            this.cameraBrain.enabled = false;
        }

        public bool GetMovemetActive()
        {
            // Check if the cameraBrain is not null
            if (this.cameraBrain == null)
            {
                return false;
            }

            return this.cameraBrain.enabled;
        }

        /// <summary>
        /// Only the upper bound is checked here. Selecting a pair resets both carts to the first
        /// waypoint and derives the keyframe count from the position path. It then raises the
        /// count, keyframe (0, or -1 if empty), loop and selection events in that order.
        /// </summary>
        public void SelectPath(int index)
        {
            // Check if the index is in the dolly path list
            if (index >= this.posDollyPaths.Count || index >= this.aimDollyPaths.Count)
            {
                return;
            }

            // Check if the two carts are not null
            if (this.posDollyCart == null || this.aimDollyCart == null)
            {
                return;
            }

            // Set the selected paths and add them to the carts
            this.selectedPosDollyPath = this.posDollyPaths[index];
            this.selectedAimDollyPath = this.aimDollyPaths[index];
            this.posDollyCart.m_Path = this.selectedPosDollyPath;
            this.aimDollyCart.m_Path = this.selectedAimDollyPath;

            // Reset position and last position
            this.posDollyCart.m_Position = 0;
            this.aimDollyCart.m_Position = 0;
            this.lastPos = 0;

            // Init path play values
            this.keyframeCount = this.selectedPosDollyPath.m_Waypoints.Length;
            this.keyframeCountChanged.Invoke(this.keyframeCount);
            this.currentKeyframe = this.keyframeCount > 0 ? 0 : -1;
            this.keyframeReached.Invoke(this.currentKeyframe);
            this.pathLoopedChanged.Invoke(this.selectedPosDollyPath.m_Looped);

            // Event system
            this.selectedPathChanged.Invoke();
        }

        /// <summary>
        /// Returns -1 when the two lists differ in length, which means the pairs no longer line up.
        /// </summary>
        public int GetPathCount()
        {
            if (this.posDollyPaths.Count != this.aimDollyPaths.Count)
            {
                return -1;
            }
            return this.posDollyPaths.Count;
        }

        /// <summary>
        /// Sums the lengths of all position paths, not only the selected one.
        /// </summary>
        public float GetPathLength()
        {
            float pathLength = 0;
            foreach (CinemachineSmoothPath posDollyPath in this.posDollyPaths)
            {
                pathLength += posDollyPath.PathLength;
            }

            return pathLength;
        }

        /// <summary>
        /// Destroys every path object in both lists and forgets the selection. The carts are not
        /// stopped or rewound here.
        /// </summary>
        public void DeleteAllPaths()
        {
            // Delete the linked game objects
            foreach (CinemachineSmoothPath posDollyPath in this.posDollyPaths)
            {
                GameObject.Destroy(posDollyPath.gameObject);
            }
            this.posDollyPaths.Clear();

            foreach (CinemachineSmoothPath aimDollyPath in this.aimDollyPaths)
            {
                GameObject.Destroy(aimDollyPath.gameObject);
            }
            this.aimDollyPaths.Clear();

            // Reset values
            this.selectedPosDollyPath = null;
            this.selectedAimDollyPath = null;
            this.keyframeCount = 0;
            this.keyframeCountChanged.Invoke(this.keyframeCount);
            this.currentKeyframe = -1;
            this.keyframeReached.Invoke(this.currentKeyframe);

            // Event system
            this.selectedPathChanged.Invoke();
        }
        #endregion // Player Settings

        #region Cinemachine settings
        /// <summary>
        /// An existing brain on the camera is reused. A newly added one starts disabled, so nothing
        /// moves the camera until EnableMovementController(true).
        /// </summary>
        private void InitCinemachineCameraComponent(GameObject cameraObj)
        {
            // Cinemachine Brain Component - Smart
            if (this.cameraBrain == null)
            {
                this.cameraBrain = cameraObj.GetComponent<CinemachineBrain>();
                if (this.cameraBrain == null)
                {
                    this.cameraBrain = cameraObj.AddComponent<CinemachineBrain>();
                    this.cameraBrain.enabled = false;
                }
                this.cameraBrain.UpdateMethod = CinemachineBrain.UpdateMethods.SmartUpdate;
            }

            // Cinemachine virtual camera settings
            if (this.virtualCamera == null)
            {
                this.virtualCamera = cameraObj.GetComponent<CinemachineVirtualCamera>();
                if (this.virtualCamera == null)
                {
                    this.virtualCamera = cameraObj.AddComponent<CinemachineVirtualCamera>();
                    this.virtualCamera.Follow = this.posDollyCart.transform;
                    this.virtualCamera.AddCinemachineComponent<CinemachineHardLockToTarget>();
                    this.virtualCamera.LookAt = this.aimDollyCart.transform;
                    this.virtualCamera.AddCinemachineComponent<CinemachineHardLookAt>();
                }
            }
        }

        /// <summary>
        /// Copies field of view and the near and far clip planes from the Camera on the same object
        /// into the virtual camera lens.
        /// </summary>
        private void InitCameraParameter()
        {
            if (this.cameraObj == null)
            {
                return;
            }

            Camera cam = this.cameraObj.GetComponent<Camera>();
            if (cam == null)
            {
                return;
            }

            this.virtualCamera.m_Lens.FieldOfView = cam.fieldOfView;
            this.virtualCamera.m_Lens.NearClipPlane = cam.nearClipPlane;
            this.virtualCamera.m_Lens.FarClipPlane = cam.farClipPlane;
        }

        public void SetNearPlaneClip(float value)
        {
            this.virtualCamera.m_Lens.NearClipPlane = value;
        }

        public void SetFarPlaneClip(float value)
        {
            this.virtualCamera.m_Lens.FarClipPlane = value;
        }

        /// <summary>
        /// The cart is created once and parented under this object while keeping its world
        /// position. It is measured in path units so that integer positions match waypoint indices.
        /// </summary>
        private void InitPosDolly()
        {
            if (this.posDollyCart == null)
            {
                GameObject posDollyCartObj = new GameObject();
                posDollyCartObj.transform.name = "posDollyCart";
                posDollyCartObj.transform.SetParent(this.transform, true);
                this.posDollyCart = posDollyCartObj.AddComponent<CinemachineDollyCart>();
                this.posDollyCart.m_PositionUnits = CinemachinePathBase.PositionUnits.PathUnits;
            }
        }

        private void InitAimDolly()
        {
            if (this.aimDollyCart == null)
            {
                GameObject aimDollyCartObj = new GameObject();
                aimDollyCartObj.transform.name = "aimDollyCart";
                aimDollyCartObj.transform.SetParent(this.transform, true);
                this.aimDollyCart = aimDollyCartObj.AddComponent<CinemachineDollyCart>();
                this.aimDollyCart.m_PositionUnits = CinemachinePathBase.PositionUnits.PathUnits;
            }
        }

        /// <summary>
        /// Adds one position path and one aim path at the same time, so both lists grow together
        /// and keep their index pairing.
        /// </summary>
        public void AddNewEmptyPath()
        {
            this.InitPosDollyPath();
            this.InitAimDollyPath();
        }

        /// <summary>
        /// With no waypoints the path starts as an empty array rather than null, so Length checks
        /// elsewhere work.
        /// </summary>
        private void InitPosDollyPath(CinemachineSmoothPath.Waypoint[] waypoints = null, bool looped = false)
        {
            // Add a new path the the dolly path list
            GameObject posDollyPathObj = new GameObject();
            posDollyPathObj.transform.name = "posDollyPath";
            posDollyPathObj.transform.parent = this.transform;
            CinemachineSmoothPath posDollyPath = posDollyPathObj.AddComponent<CinemachineSmoothPath>();
            if (waypoints == null)
            {
                posDollyPath.m_Waypoints = Array.Empty<CinemachineSmoothPath.Waypoint>();
            }
            else
            {
                posDollyPath.m_Waypoints = waypoints;
            }
            posDollyPath.m_Looped = looped;
            this.posDollyPaths.Add(posDollyPath);
        }

        private void InitAimDollyPath(CinemachineSmoothPath.Waypoint[] waypoints = null, bool looped = false)
        {
            // Add a new path the the dolly path list
            GameObject aimDollyPathObj = new GameObject();
            aimDollyPathObj.transform.name = "aimDollyPath";
            aimDollyPathObj.transform.parent = this.transform;
            CinemachineSmoothPath aimDollyPath = aimDollyPathObj.AddComponent<CinemachineSmoothPath>();
            if (waypoints == null)
            {
                aimDollyPath.m_Waypoints = Array.Empty<CinemachineSmoothPath.Waypoint>();
            }
            else
            {
                aimDollyPath.m_Waypoints = waypoints;
            }
            aimDollyPath.m_Looped = looped;
            this.aimDollyPaths.Add(aimDollyPath);
        }

        /// <summary>
        /// Takes the camera's current position and a point focusDistance ahead of it. Each is
        /// converted into its path's local space and inserted right after the current keyframe.
        /// Example: with current keyframe 2 of 5, the new keyframe becomes 3, the old 3 and 4 shift
        /// to 4 and 5, and currentKeyframe moves to 3. From -1 it inserts at 0.
        /// </summary>
        public void GenerateKeyframe()
        {
            // Check if the camera and the selected paths are not null
            if (this.cameraObj == null || this.selectedPosDollyPath == null || this.selectedAimDollyPath == null)
            {
                return;
            }

            // Keyframes are stored in the space of the selected paths, in which their waypoints
            // are evaluated.
            Vector3 cameraPos = this.selectedPosDollyPath.transform.InverseTransformPoint(this.cameraObj.transform.position);
            Vector3 aim = this.selectedAimDollyPath.transform.InverseTransformPoint(this.cameraObj.transform.position + this.cameraObj.transform.forward * this.focusDistance);
            int nextKeyframe = this.currentKeyframe + 1;
            this.AddKeyframe(cameraPos, aim, nextKeyframe);
            this.currentKeyframe = nextKeyframe;
            this.keyframeReached.Invoke(this.currentKeyframe);
        }

        /// <summary>
        /// Appends at the end of both selected paths.
        /// </summary>
        public void AddKeyframe(Vector3 pos, Vector3 aim)
        {
            if (this.selectedPosDollyPath == null || this.selectedAimDollyPath == null)
            {
                return;
            }

            this.AddWaypoint(this.selectedPosDollyPath, pos, this.selectedPosDollyPath.m_Waypoints.Length);
            this.AddWaypoint(this.selectedAimDollyPath, aim, this.selectedAimDollyPath.m_Waypoints.Length);
            this.keyframeCount = this.selectedPosDollyPath.m_Waypoints.Length;

            // Event system
            this.keyframeCountChanged.Invoke(this.keyframeCount);
        }

        /// <summary>
        /// index must be between 0 and the current waypoint count, inclusive, since AddWaypoint
        /// reads the old array on both sides of it.
        /// </summary>
        public void AddKeyframe(Vector3 pos, Vector3 aim, int index)
        {
            if (this.selectedPosDollyPath == null || this.selectedAimDollyPath == null)
            {
                return;
            }

            this.AddWaypoint(this.selectedPosDollyPath, pos, index);
            this.AddWaypoint(this.selectedAimDollyPath, aim, index);
            this.keyframeCount = this.selectedPosDollyPath.m_Waypoints.Length;

            // Event system
            this.keyframeCountChanged.Invoke(this.keyframeCount);
        }

        /// <summary>
        /// Builds an array one longer: elements before index are copied, the new waypoint goes at
        /// index, and the rest shift up by one. Example: [A,B,C] with index 1 becomes [A,X,B,C].
        /// The path gets the new array in place of its old one.
        /// </summary>
        private void AddWaypoint(CinemachineSmoothPath path, Vector3 point, int index)
        {
            // Generate new waypoint
            CinemachineSmoothPath.Waypoint waypoint = new CinemachineSmoothPath.Waypoint();
            waypoint.position = point;

            // Add Waypoint to the paths
            CinemachineSmoothPath.Waypoint[] waypoints = path.m_Waypoints;
            CinemachineSmoothPath.Waypoint[] newWaypoints = new CinemachineSmoothPath.Waypoint[waypoints.Length + 1];
            for (int i = 0; i < newWaypoints.Length; i++)
            {
                if (i < index)
                {
                    newWaypoints[i] = waypoints[i];
                    continue;
                }
                else if (i == index)
                {
                    newWaypoints[i] = waypoint;
                    continue;
                }
                else
                {
                    newWaypoints[i] = waypoints[i - 1];
                }
            }

            // Save waypoints in path
            path.m_Waypoints = newWaypoints;
        }

        /// <summary>
        /// Removes the waypoint at the same index from both selected paths, keeping position and
        /// aim keyframes paired.
        /// </summary>
        private void DeleteKeyframe(int index)
        {
            // Check if the paths are not null
            if (this.selectedPosDollyPath == null || this.selectedAimDollyPath == null)
            {
                return;
            }

            // Check index
            if (index >= this.selectedPosDollyPath.m_Waypoints.Length || index < 0)
            {
                return;
            }

            // Reduce keyframe count
            this.RemoveWaypoint(this.selectedPosDollyPath, index);
            this.RemoveWaypoint(this.selectedAimDollyPath, index);
            this.keyframeCount = this.selectedPosDollyPath.m_Waypoints.Length;

            // Event system
            this.keyframeCountChanged.Invoke(this.keyframeCount);
        }

        /// <summary>
        /// Copies every element except index, shifting later ones down: [A,B,C] without index 1
        /// becomes [A,C].
        /// </summary>
        private void RemoveWaypoint(CinemachineSmoothPath path, int index)
        {
            // Check index
            if (index >= path.m_Waypoints.Length || index < 0)
            {
                return;
            }

            // Remove Waypoint to the paths
            CinemachineSmoothPath.Waypoint[] waypoints = new CinemachineSmoothPath.Waypoint[path.m_Waypoints.Length - 1];
            for (int i = 0; i < path.m_Waypoints.Length; i++)
            {
                if (i != index)
                {
                    if (i < index)
                    {
                        waypoints[i] = path.m_Waypoints[i];
                    }
                    else
                    {
                        waypoints[i - 1] = path.m_Waypoints[i];
                    }
                }
            }
            // Save waypoints in path
            path.m_Waypoints = waypoints;
        }

        /// <summary>
        /// Stops and rewinds the carts and empties only the selected pair; other pairs in the lists
        /// keep their waypoints.
        /// </summary>
        public void ClearKeyframes()
        {
            // Check if the paths are not null
            if (this.selectedPosDollyPath == null ||
                this.selectedAimDollyPath == null ||
                this.posDollyCart == null ||
                this.aimDollyCart == null)
            {
                return;
            }

            // Reset Camera Path
            this.posDollyCart.m_Speed = 0f;
            this.aimDollyCart.m_Speed = 0f;
            this.posDollyCart.m_Position = 0f;
            this.aimDollyCart.m_Position = 0f;
            this.lastPos = 0f;
            
            // Delete waypoints
            this.selectedPosDollyPath.m_Waypoints = Array.Empty<CinemachineSmoothPath.Waypoint>();
            this.selectedAimDollyPath.m_Waypoints = Array.Empty<CinemachineSmoothPath.Waypoint>();
            this.keyframeCount = 0;

            // Event System
            this.keyframeCountChanged.Invoke(this.keyframeCount);
            this.currentKeyframe = -1;
            this.keyframeReached.Invoke(this.currentKeyframe);
        }

        #endregion // Cinemachine settings

        #region Path serialization
        public void SetName(string name)
        {
            this.pathName = name;
        }

        public string GetName()
        {
            return this.pathName;
        }

        /// <summary>
        /// Only parses the JSON; the result takes effect only when passed to SetCameraPath.
        /// </summary>
        public CameraPath FromJson(string pathJson)
        {
            return JsonUtility.FromJson<CameraPath>(pathJson);
        }

        /// <summary>
        /// Appends the loaded paths to any existing ones instead of replacing them, gives them all
        /// the file's loop flag, and leaves the selection unchanged, so SelectPath is needed
        /// afterwards. The speed goes through SetSpeed, so its event fires and a running movement
        /// picks it up.
        /// </summary>
        public void SetCameraPath(CameraPath path)
        {
            // Speed
            this.SetSpeed(path.speed);

            // Name
            this.pathName = path.name;
            
            // Add paths to the CinemachineSmoothPath
            // Position
            foreach (Waypoints wp in path.posPoints)
            {
                GameObject posDollyPathObj = new GameObject();
                posDollyPathObj.transform.name = "posDollyPath";
                posDollyPathObj.transform.parent = this.transform;
                CinemachineSmoothPath posDollyPath = posDollyPathObj.AddComponent<CinemachineSmoothPath>();
                posDollyPath.m_Waypoints = wp.points;
                posDollyPath.m_Looped = path.loop;
                this.posDollyPaths.Add(posDollyPath);
            }

            // Aim
            foreach (Waypoints wp in path.aimPoints)
            {
                GameObject aimDollyPathObj = new GameObject();
                aimDollyPathObj.transform.name = "aimDollyPath";
                aimDollyPathObj.transform.parent = this.transform;
                CinemachineSmoothPath aimDollyPath = aimDollyPathObj.AddComponent<CinemachineSmoothPath>();
                aimDollyPath.m_Waypoints = wp.points;
                aimDollyPath.m_Looped = path.loop;
                this.aimDollyPaths.Add(aimDollyPath);
            }

            // Add new empty path, if no other path is loaded
            if (path.posPoints.Count == 0)
            {
                this.AddNewEmptyPath();
            }
        }

        public string ToJson()
        {
            return JsonUtility.ToJson(this.GeneratePath(), true);
        }

        /// <summary>
        /// The loop flag comes from the selected pair only. Empty paths are skipped in each list
        /// independently, so pairs stay aligned only while both members of a pair are empty or not
        /// empty together, as the paired add and remove methods keep them.
        /// </summary>
        public CameraPath GeneratePath()
        {
            CameraPath path = new CameraPath();

            path.speed = this.GetSpeed();
            path.loop = this.GetSelectedPathLooped();
            path.name = this.GetName();

            foreach (CinemachineSmoothPath cinemachinePath in this.posDollyPaths)
            {
                if (cinemachinePath.m_Waypoints.Length != 0)
                {
                    Waypoints wp = new Waypoints();
                    wp.points = cinemachinePath.m_Waypoints;
                    path.posPoints.Add(wp);
                }
            }

            foreach (CinemachineSmoothPath cinemachinePath in this.aimDollyPaths)
            {
                if (cinemachinePath.m_Waypoints.Length != 0)
                {
                    Waypoints wp = new Waypoints();
                    wp.points = cinemachinePath.m_Waypoints;
                    path.aimPoints.Add(wp);
                }
            }

            return path;
        }
        #endregion // Path serialization

        // Debug Gizmos
        private void OnDrawGizmos()
        {
            if (this.selectedPosDollyPath == null || this.selectedAimDollyPath == null)
            {
                return;
            }

            // keyframeCount follows the selected position path, and each ray has unit length from
            // the position waypoint toward its aim waypoint.
            for (int i = 0; i < this.keyframeCount; i++)
            {
                Vector3 cameraPos = this.selectedPosDollyPath.m_Waypoints[i].position;
                Vector3 camDir = (this.selectedAimDollyPath.m_Waypoints[i].position - cameraPos).normalized;
                Gizmos.color = Color.green;
                Gizmos.DrawRay(cameraPos, camDir);
            }
        }
    }
}
