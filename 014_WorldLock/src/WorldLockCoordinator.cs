/*
 * Keeps a virtual world reference transform locked to real space by tying it to a set of AR
 * anchors. At start, anchor records are loaded from a JSON store and matched back to
 * platform-persisted anchors through AF6PersistenceService. When none come back, a default anchor
 * is made at the origin. Each record stores the reference pose relative to its anchor, so every
 * live anchor predicts where the reference should be; on anchor update events those predictions
 * are scored, filtered by quality tier and averaged into the reference pose. Create, move, delete
 * and import keep the in-memory maps, the platform store and the JSON file in step, and each one
 * writes the JSON after it changes the records.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using System.Linq;
using System.Threading.Tasks;

namespace WorldLock
{
    /// <summary>
    /// Acts as a scene singleton whose runtime state lives in parallel dictionaries keyed by
    /// logical id, which the methods below keep aligned when anchors are adopted, created, replaced
    /// or deleted.
    /// </summary>
    public class WorldLockCoordinator : MonoBehaviour
    {
	    /// <summary>
	    /// Shared by all anchor gizmos and the reference visualizer; EnableVisualization writes it
	    /// and reapplies it to every gizmo found in the scene.
	    /// </summary>
	    [SerializeField] private bool visualizationFlag = true;

        [Header("ARF Refs")]
        [SerializeField] private ARSession session;
        /// <summary>
        /// Platform calls go through this manager; when it is unassigned, no trackable events are
        /// received, CreateAnchorAsync returns null and MoveAnchorAsync returns false.
        /// </summary>
        [SerializeField] internal ARAnchorManager anchorManager;
        /// <summary>
        /// Fusion writes the world pose of this transform, and every stored offset is measured
        /// against it, so moving it by hand needs SetWorldReference to rebase the offsets.
        /// </summary>
        [SerializeField] private Transform worldReference; // virtual origin (child of XR Origin)
        [SerializeField] private WorldLockConfig config;

        // Events
        public event Action OnInitialized;
        public event Action<InitializationStatus> OnInitializationComplete;
        /// <summary>
        /// Raised by SetWorldReference on every call, and by fusion only when the pose moves past
        /// the change thresholds in ApplyWorldReference.
        /// </summary>
        public event Action<Pose> OnWorldReferenceUpdated;

        // Logical records & runtime state
        private readonly List<AnchorRecord> _records = new List<AnchorRecord>();
        /// <summary>
        /// Holds only anchors that are live in this session; a loaded record that was neither
        /// restored nor re-associated has no entry here, which is how restore and association tell
        /// matched records from unmatched ones.
        /// </summary>
        private readonly Dictionary<Guid, ARAnchor> _anchors = new Dictionary<Guid, ARAnchor>(); // key = logicalId
        /// <summary>
        /// Seconds since the anchor was adopted or replaced; reset to zero on restore, association,
        /// create, move and import and grown by dt in each fusion pass, feeding the stability
        /// score.
        /// </summary>
        private readonly Dictionary<Guid, float> _poseAges = new Dictionary<Guid, float>();
        /// <summary>
        /// World position seen at the previous fusion pass, used to turn movement into a speed.
        /// </summary>
        private readonly Dictionary<Guid, Vector3> _lastPos = new Dictionary<Guid, Vector3>();
        private StabilityScorer _scorer;

        /// <summary>
        /// Rebuilt from scratch on each fusion pass and handed out by reference through
        /// GetRuntimeSnapshot, so readers see the latest pass, or an empty list when no anchors are
        /// live.
        /// </summary>
        private readonly List<RuntimeAnchorInfo> _snapshot = new List<RuntimeAnchorInfo>();

        // Anchor manipulation detection
        private readonly HashSet<Guid> _manipulatedAnchors = new HashSet<Guid>();

        public IReadOnlyList<AnchorRecord> Records => _records;

        /// <summary>
        /// Set by the first instance to wake; later instances destroy their whole GameObject in
        /// Awake.
        /// </summary>
        public static WorldLockCoordinator Instance { get; private set; }

        // Initialization state
        private bool _isInitialized = false;
        private bool _isInitializing = false;
        private InitializationStatus _initializationStatus = InitializationStatus.NotStarted;
        /// <summary>
        /// Completed with the final status at the end of InitializeAsync;
        /// WaitForInitializationAsync awaits it when a caller arrives while initialization is still
        /// running.
        /// </summary>
        private TaskCompletionSource<InitializationStatus> _initializationTask;

        public Transform WorldReference => worldReference;
        public bool IsInitialized => _isInitialized;
        public InitializationStatus InitializationStatus => _initializationStatus;
        /// <summary>
        /// Returns the live list rather than a copy, so its contents change on the next fusion
        /// pass.
        /// </summary>
        public IReadOnlyList<RuntimeAnchorInfo> GetRuntimeSnapshot() => _snapshot;

        /// <summary>
        /// Linear search over the records; returns null when no record carries the id.
        /// </summary>
        public AnchorRecord GetAnchorRecord(Guid id) => _records.FirstOrDefault(r => r.logicalId == id);

        /// <summary>
        /// Per-anchor row for UI built in UpdateFusion; while the anchor is being manipulated, its
        /// score is forced to -1000 and its velocity to 0.
        /// </summary>
        public struct RuntimeAnchorInfo
        {
            public Guid logicalId;
            public string label;
            public SimpleTracking tracking;
            public float confidence;
            public float poseAge;
            public float velocity;
            public float score;
            public Vector3 position;
        }

        // ---------- Lifecycle ----------
        void Awake()
        {
            // A second coordinator destroys its GameObject, taking any sibling components with it,
            // and returns before it touches Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Without an assigned transform, a child named WorldReference is created under this
            // object at local identity pose, because fusion and every offset need a transform to
            // write to.
            if (!worldReference)
            {
                var go = new GameObject("WorldReference");
                go.transform.SetParent(transform, false);
                worldReference = go.transform;
            }

            // Load config if not assigned in inspector
            if (config == null)
            {
                // A runtime instance carries the ScriptableObject's default field values, so the
                // thresholds and the persistence switch fall back to those defaults.
                config = ScriptableObject.CreateInstance<WorldLockConfig>();
            }

            // The scorer is built from the final config, so this must come after the fallback
            // above.
            _scorer = new StabilityScorer(config);
        }

        void OnEnable()
        {
            if (anchorManager != null)
            {
                // Subscribed in OnEnable and removed in OnDisable, so a disabled coordinator
                // neither fuses nor associates anchors.
                anchorManager.trackablesChanged.AddListener(OnAnchorsChanged);
            }
        }

        void OnDisable()
        {
            if (anchorManager != null)
            {
                anchorManager.trackablesChanged.RemoveListener(OnAnchorsChanged);
            }
        }

        // ---------- Boot / Restore ----------
        async void Start()
        {
            Debug.Log("[WorldLock] WorldLockCoordinator starting initialization...");

            // Start initialization immediately - don't wait for ARSession
            await InitializeAsync();

            Debug.Log($"[WorldLock] WorldLockCoordinator initialization complete with status: {_initializationStatus}");
			// Applied after initialization so that gizmos created during restore or default
			// creation pick up the serialized flag.
			EnableVisualization(GetVisualizationFlag());
        }

        /// <summary>
        /// Initializes the WorldLock system, restoring anchors and establishing world reference
        /// </summary>
        public async Task InitializeAsync()
        {
            // The flags are set before the first await, so a second call made during restore logs
            // and returns at once instead of loading the records again.
            if (_isInitializing || _isInitialized)
            {
                Debug.LogWarning("[WorldLock] InitializeAsync called but already initializing or initialized");
                return;
            }

            _isInitializing = true;
            _initializationStatus = InitializationStatus.Initializing;
            // Created before any await so that WaitForInitializationAsync can attach to it while
            // restore is in progress.
            _initializationTask = new TaskCompletionSource<InitializationStatus>();

            // Clear existing state first
            _records.Clear();

            // Load anchor records from JSON
            _records.AddRange(AnchorJsonStore.LoadAll());
            Debug.Log($"[WorldLock] Loaded {_records.Count} anchor records from JSON store");

            // Attempt to restore each anchor from platform persistence (pure ARFoundation)
            if (config != null && config.enableMetaPersistence && AF6PersistenceService.IsPersistenceSupported(anchorManager))
            {
                Debug.Log($"[WorldLock] Attempting to restore {_records.Count} anchors via ARFoundation persistence...");
                int restoredCount = 0;

                // Iterates over a copy because the loop awaits platform loads, and code running
                // during those awaits, such as CreateAnchorAsync, can append to _records.
                foreach (var r in _records.ToList())
                {
                    // Records that were never saved to the platform carry an empty id and cannot
                    // be restored; they stay in _records without an anchor and count against a
                    // full restore.
                    if (string.IsNullOrEmpty(r.platformUuid))
                    {
                        Debug.LogWarning($"[WorldLock] Record {r.logicalId} has no platform UUID, skipping restore");
                        continue;
                    }

                    if (!AF6PersistenceService.TryParseSerializableGuid(r.platformUuid, out var pid))
                    {
                        Debug.LogWarning($"[WorldLock] Failed to parse platform UUID for record {r.logicalId}: {r.platformUuid}");
                        continue;
                    }

                    var (ok, loaded) = await AF6PersistenceService.LoadAsync(anchorManager, pid);
                    if (!ok || loaded == null)
                    {
                        Debug.LogWarning($"[WorldLock] Failed to load platform anchor {pid} for record {r.logicalId}");
                        continue;
                    }

                    // Apply friendly name & adopt
                    loaded.gameObject.name = "ARF_Anchor_" + (string.IsNullOrEmpty(r.userLabel) ? r.logicalId.ToString().Substring(0, 8) : r.userLabel);
                    _anchors[r.logicalId] = loaded;
                    // Pose age and last position are reset so the first fusion pass sees a fresh
                    // anchor with near-zero velocity.
                    _poseAges[r.logicalId] = 0f;
                    _lastPos[r.logicalId] = loaded.transform.position;
                    // Sends Initialize and SetCoordinator to the restored anchor's components and
                    // refreshes visualization.
                    InitializeAnchorGizmo(loaded, r);

                    restoredCount++;
                    Debug.Log($"[WorldLock] Successfully restored anchor {r.logicalId} from platform UUID {pid}");
                }

                Debug.Log($"[WorldLock] Successfully restored {restoredCount} of {_records.Count} anchors");
            }
            else
            {
                Debug.LogWarning("[WorldLock] Anchor restoration skipped - either disabled in config or not supported by subsystem");
            }

            // Check if we have any anchors to work with
            if (_anchors.Count == 0)
            {
                Debug.Log("[WorldLock] No anchors available - initializing world reference at origin and creating default anchor");
                // The reference is reset to the origin before the default anchor is made there, so
                // the default record's offset carries no translation or rotation.
                worldReference.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

                // Wait for AR session to be ready before creating anchors
                await WaitForSessionAndCreateDefaultAnchor();
            }

            // Allow another frame for anchors to update their trackables
            await Task.Yield();

            InitializationStatus finalStatus;

            // Determine final initialization status
            if (_anchors.Count > 0)
            {
                // The counts include the default anchor, which CreateAnchorAsync adds to both
                // collections. With no saved records, a successful default gives 1/1 and Success
                // here; with 3 saved records, none restored, plus a default, the count is 1/4 and
                // the result is PartialRestore.
                if (_anchors.Count == _records.Count && _records.Count > 0)
                {
                    finalStatus = InitializationStatus.Success;
                    Debug.Log("[WorldLock] Initialization complete: All anchors restored successfully");
                }
                else if (_records.Count > 0)
                {
                    finalStatus = InitializationStatus.PartialRestore;
                    Debug.Log($"[WorldLock] Initialization complete: Partially restored ({_anchors.Count}/{_records.Count} anchors)");
                }
                else
                {
                    finalStatus = InitializationStatus.Success;
                    Debug.Log("[WorldLock] Initialization complete: Default anchor created");
                }
            }
            else
            {
                // Both branches report NoAnchorsAvailable; only the log tells a failed restore
                // apart from a failed default creation.
                if (_records.Count > 0)
                {
                    finalStatus = InitializationStatus.NoAnchorsAvailable;
                    Debug.LogWarning("[WorldLock] Initialization complete: No anchors could be restored");
                }
                else
                {
                    finalStatus = InitializationStatus.NoAnchorsAvailable;
                    Debug.LogWarning("[WorldLock] Initialization complete: No anchors available and default creation may have failed");
                }
            }

            _initializationStatus = finalStatus;
            _isInitialized = true;
            _isInitializing = false;

            // The task result is set before the events fire, so awaiters and event handlers both
            // see _isInitialized already true.
            _initializationTask?.SetResult(finalStatus);
            OnInitialized?.Invoke();
            OnInitializationComplete?.Invoke(finalStatus);
        }

        private async Task WaitForSessionAndCreateDefaultAnchor()
        {
            Debug.Log("[WorldLock] Waiting for AR session to be ready...");

            // Find the AR session
            var session = FindFirstObjectByType<ARSession>();
            if (session == null)
            {
                Debug.LogError("[WorldLock] No ARSession found - cannot create default anchor");
                return;
            }

            // Wait for session to be ready with timeout
            float timeout = 10f; // 10 second timeout
            // Polls every 100 ms for about ten seconds, roughly 100 checks, and falls through
            // either way. A missing subsystem makes the null-conditional result unequal to
            // Tracking, so the loop keeps waiting.
            while (timeout > 0 && session.subsystem?.trackingState != TrackingState.Tracking)
            {
                await Task.Delay(100); // Small delay between checks
                timeout -= 0.1f;
            }

            if (session.subsystem?.trackingState != TrackingState.Tracking)
            {
                Debug.LogWarning("[WorldLock] AR session not ready after timeout - attempting to create default anchor anyway");
            }
            else
            {
                Debug.Log("[WorldLock] AR session is ready - creating default anchor");
            }

            // CreateAnchorAsync skips its own wait here because _isInitializing is already true,
            // which keeps initialization from waiting on itself.
            var defaultAnchor = await CreateAnchorAsync(Vector3.zero, Quaternion.identity, "default");
            if (defaultAnchor != null)
            {
                Debug.Log($"[WorldLock] Successfully created default anchor: {defaultAnchor.logicalId}");
            }
            else
            {
                Debug.LogWarning("[WorldLock] Failed to create default anchor - user will need to create anchors manually");
            }
        }

        // ---------- Event Handling ----------
        void OnAnchorsChanged(ARTrackablesChangedEventArgs<ARAnchor> args)
        {
            // Fusion per frame if new data
            if (args.updated.Count > 0)
                UpdateFusion(Time.deltaTime);

            // Associate added anchors with the closest unassociated record
            foreach (var a in args.added)
            {
                // Greedy nearest match: each added anchor takes the closest record that has no
                // live anchor yet, measured to the record's last known position.
                Guid logicalId = Guid.Empty;
                float closestDistance = float.MaxValue;

                // Find the closest unassociated record
                foreach (var record in _records)
                {
                    if (!_anchors.ContainsKey(record.logicalId))
                    {
                        float distance = Vector3.Distance(a.transform.position, record.lastKnownWorldPose.position);
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            logicalId = record.logicalId;
                        }
                    }
                }

                // Only matches closer than 25 cm are adopted. For example, an anchor 0.1 m from
                // record A and 0.4 m from record B binds to A, while an anchor 0.3 m from every
                // record is only logged.
                if (logicalId != Guid.Empty && closestDistance < 0.25f)
                {
                    _anchors[logicalId] = a;
                    _poseAges[logicalId] = 0f;
                    _lastPos[logicalId] = a.transform.position;
                }
                else
                {
                    Debug.LogWarning($"[WorldLock] Unknown anchor detected at {a.transform.position} (trackableId: {a.trackableId}). Use 'Delete All' to clear.");
                }
            }

            // Handle removed anchors
            foreach (var kvp in args.removed)
            {
                // Iterates over a copy of the map because entries are removed inside the loop,
                // matching the removed anchor by its trackable id.
                foreach (var abkv in _anchors.ToList())
                {
                    if (abkv.Value.trackableId == kvp.Key)
                    {
                        _anchors.Remove(abkv.Key);
                    }
                }
            }
        }


        // ---------- Fusion ----------
        void UpdateFusion(float dt)
        {
            // Cleared first so the snapshot reflects only this pass, including the empty case,
            // where the method returns and leaves the reference where it is.
            _snapshot.Clear();
            if (_anchors.Count == 0) return;

            // Collect all valid predictions for fusion
            var validPredictions = new List<(Guid id, ARAnchor anchor, float score, Pose reference)>();
            
            foreach (var kv in _anchors)
            {
                var id = kv.Key;
                var anchor = kv.Value;
                // Unity's overloaded bool check skips anchors whose objects were destroyed but
                // still sit in the map.
                if (!anchor)
                    continue;

                var ct = anchor.trackingState switch
                {
                    TrackingState.Tracking => SimpleTracking.Tracking,
                    TrackingState.Limited => SimpleTracking.Limited,
                    _ => SimpleTracking.None,
                };

                // An anchor first seen here starts at age 0; otherwise its age grows by the frame
                // time, e.g. three passes at 0.02 s give 0.06 s.
                if (!_poseAges.ContainsKey(id)) _poseAges[id] = 0f; else _poseAges[id] += dt;
                float velocity = 0f;
                
                if (_lastPos.TryGetValue(id, out var prev))
                {
                    var d = (anchor.transform.position - prev);
                    // Speed is the distance since the last pass divided by dt, with dt floored at
                    // 0.0001 s so a zero frame time cannot divide by zero; moving 0.01 m in a 0.02
                    // s frame gives 0.5 m/s.
                    velocity = d.magnitude / Mathf.Max(0.0001f, dt);
                }
                _lastPos[id] = anchor.transform.position;

                // Limited tracking counts as one third confidence and lost tracking as zero; the
                // confidence, age and speed all go to the scorer.
                float confidence = ct == SimpleTracking.Tracking ? 1.0f : (ct == SimpleTracking.Limited ? 0.33f : 0.0f);
                float score = _scorer.Score(ct, confidence, _poseAges[id], velocity);

                // Exclude anchors being manipulated from reference calculation
                if (IsAnchorBeingManipulated(anchor))
                {
                    score = -1000f; // Force rejection below threshold
                    velocity = 0f;
                }

                // Add to snapshot for UI
                _snapshot.Add(new RuntimeAnchorInfo
                {
                    logicalId = id,
                    label = _records.Find(r => r.logicalId == id)?.userLabel ?? string.Empty,
                    tracking = ct,
                    confidence = confidence,
                    poseAge = _poseAges[id],
                    velocity = velocity,
                    score = score,
                    position = anchor.transform.position
                });

                // Calculate world reference prediction for fusion
                var record = _records.Find(r => r.logicalId == id);
                // Only anchors with a record and a score at or above the acceptable threshold
                // predict the reference; the stored offset is combined with the anchor's current
                // pose by WorldLockMath to give where the reference should be.
                if (record != null && score >= config.acceptableQualityThreshold)
                {
                    var anchorWorldPose = new Pose(anchor.transform.position, anchor.transform.rotation);
                    var referencePrediction = WorldLockMath.ComputeReferenceFromAnchor(anchorWorldPose, record.referenceFromAnchor.ToMatrix());
                    validPredictions.Add((id, anchor, score, referencePrediction));
                }
            }

            // Quality-based fusion using configurable thresholds
            if (validPredictions.Count > 0)
            {
                // First try perfect quality anchors
                var perfectQuality = validPredictions.Where(a => a.score >= config.perfectQualityThreshold).ToList();
                // Tiers are tried from strictest to loosest, and only the first non-empty one is
                // fused. With scores 0.9, 0.7 and 0.5 and perfect and good thresholds of 0.85 and
                // 0.6, only the 0.9 anchor is used; without it, 0.7 alone; without both, 0.5.
                var goodQuality = validPredictions.Where(a => a.score >= config.goodQualityThreshold).ToList();
                
                List<(Guid id, ARAnchor anchor, float score, Pose reference)> referencesToFuse;
                
                if (perfectQuality.Count > 0)
                {
                    referencesToFuse = perfectQuality;
                }
                else if (goodQuality.Count > 0)
                {
                    referencesToFuse = goodQuality;
                }
                else
                {
                    // All are acceptable, use them all
                    referencesToFuse = validPredictions;
                }

                // Fuse the references
                var targetReference = FuseWorldReferences(referencesToFuse.Select(a => a.reference).ToList());

                // Apply reference directly (no temporal smoothing)
                ApplyWorldReference(targetReference, dt);
            }
            else
            {
                // No valid predictions this frame - log warning but don't update reference
                Debug.LogWarning("[WorldLock] No acceptable quality anchors available for world reference calculation");
            }
        }

        /// <summary>
        /// Runs a fusion pass on demand using the current frame's deltaTime, so calling it several
        /// times in one frame adds that dt to every pose age each time.
        /// </summary>
        public void RecalculateFusion()
        {
            UpdateFusion(Time.deltaTime);
        }

        /// <summary>
        /// Waits for WorldLock initialization to complete
        /// </summary>
        public async Task<InitializationStatus> WaitForInitializationAsync()
        {
            // When already initialized, returns the stored status; when idle, starts
            // initialization itself; when in progress, awaits the shared task.
            if (_isInitialized)
            {
                return _initializationStatus;
            }

            if (!_isInitializing)
            {
                await InitializeAsync();
                return _initializationStatus;
            }

            if (_initializationTask != null)
            {
                return await _initializationTask.Task;
            }

            return _initializationStatus;
        }

        /// <summary>
        /// Gets the current initialization status and anchor information
        /// </summary>
        public (bool isInitialized, InitializationStatus status, int recordsLoaded, int anchorsRestored) GetInitializationInfo()
        {
            // anchorsRestored counts every live anchor, including ones created or imported after
            // startup.
            return (
                isInitialized: _isInitialized,
                status: _initializationStatus,
                recordsLoaded: _records.Count,
                anchorsRestored: _anchors.Count
            );
        }
        // ---------- Anchor CRUD ----------
        /// <summary>
        /// Creates a new anchor at the specified world pose
        /// </summary>
        /// <param name="worldPos">World position for the anchor</param>
        /// <param name="worldRot">World rotation for the anchor</param>
        /// <param name="label">Optional user-defined label</param>
        /// <returns>The created anchor record, or null if failed</returns>
        public async Task<AnchorRecord> CreateAnchorAsync(Vector3 worldPos, Quaternion worldRot, string label = "")
        {
            // Ensure WorldLock is initialized before creating anchors
            if (!_isInitialized && !_isInitializing)
            {
                // Waits only when initialization has not begun; a call made while it is running,
                // such as the default anchor creation, continues at once.
                Debug.LogWarning("[WorldLock] CreateAnchorAsync called before initialization complete. Waiting for initialization...");
                await WaitForInitializationAsync();
            }

            if (anchorManager == null)
            {
                Debug.LogError("[WorldLock] ARAnchorManager is missing.");
                return null;
            }

            // 1) create AR anchor (ARF 6.x+ API)
            var pose = new Pose(worldPos, worldRot);
            var addResult = await anchorManager.TryAddAnchorAsync(pose);
            // On failure nothing is recorded or saved, and null is returned.
            if (!addResult.status.IsSuccess() || addResult.value == null)
            {
                Debug.LogError($"[WorldLock] TryAddAnchorAsync failed: {addResult.status}");
                return null;
            }
                ARAnchor ar = addResult.value;
                ar.gameObject.name = "ARF_Anchor_" + (string.IsNullOrEmpty(label) ? "anchor" : label);

                // Stays empty when persistence is off or unsupported, or when the save fails;
                // restore skips such records on the next start.
                string persistedIdStr = string.Empty;

                Debug.Log($"[WorldLock] Persistence check: config={config != null}, enableMetaPersistence={config?.enableMetaPersistence}, supported={AF6PersistenceService.IsPersistenceSupported(anchorManager)}");

                // 2) persist through platform (cloud or local)
                if (config != null && config.enableMetaPersistence && AF6PersistenceService.IsPersistenceSupported(anchorManager))
                {
                    Debug.Log("[WorldLock] Attempting to save anchor via ARFoundation persistence...");
                    var save = await AF6PersistenceService.SaveAsync(anchorManager, ar);
                    if (save.Item1)
                    {
                        persistedIdStr = AF6PersistenceService.ToString(save.Item2);
                        Debug.Log($"[WorldLock] Anchor saved successfully with platform ID: {persistedIdStr}");
                    }
                    else
                    {
                        Debug.LogWarning("[WorldLock] Save failed (AF6.2). Anchor will not persist.");
                    }
                }
                else
                {
                    Debug.LogWarning($"[WorldLock] Platform persistence skipped - either disabled in config or not supported by subsystem");
                }
            
            // 3) store logical record (+ reference<-anchor offset including scale)
            var scale = Camera.main.transform.lossyScale;
            // The anchor matrix uses the main camera's world scale, while the reference matrix
            // uses unit scale.
            var anchorMat = Matrix4x4.TRS(worldPos, worldRot, scale);
            var refMat = Matrix4x4.TRS(worldReference.position, worldReference.rotation, Vector3.one);
            // The inverse anchor matrix times the reference matrix gives the reference expressed
            // in the anchor's local frame; fusion later passes this offset with the live anchor
            // pose to WorldLockMath.ComputeReferenceFromAnchor.
            var refFromAnchorMat = anchorMat.inverse * refMat;

            var rec = new AnchorRecord
            {
                logicalId = Guid.NewGuid(),
                arTrackableId = ar.trackableId.ToString(),
                platformUuid = persistedIdStr,
                lastKnownWorldPose = new SerializablePose(worldPos, worldRot),
                referenceFromAnchor = SerializableMatrix4x4.FromMatrix(refFromAnchorMat),
                userLabel = label ?? string.Empty,
                createdUtc = DateTime.UtcNow,
                lastUpdatedUtc = DateTime.UtcNow
            };
            Debug.Log($"[WorldLock] Created anchor {rec.logicalId} at {worldPos} with reference offset stored");
            
            // The record and all three maps are filled together so the next fusion pass treats the
            // anchor as fresh, and then the full record list is written to JSON.
            _records.Add(rec);
            _anchors[rec.logicalId] = ar;
            _poseAges[rec.logicalId] = 0f;
            _lastPos[rec.logicalId] = worldPos;
            AnchorJsonStore.SaveAll(_records);

            // Add gizmo and label component
            InitializeAnchorGizmo(ar, rec);

            return rec;
        }

        private void InitializeAnchorGizmo(ARAnchor anchor, AnchorRecord record)
        {
            // Initialize gizmo and label with anchor data
            var message_Initialize = "Initialize";
            // BroadcastMessage reaches the anchor object and its children; DontRequireReceiver
            // lets anchors without gizmo components pass silently.
            anchor.BroadcastMessage(message_Initialize, record.logicalId, SendMessageOptions.DontRequireReceiver);

            // Set coordinator reference
            var message_SetCoordinator = "SetCoordinator";
            anchor.BroadcastMessage(message_SetCoordinator, this, SendMessageOptions.DontRequireReceiver);

            // Reapplied so the new gizmo's mesh matches the current flag.
            EnableVisualization(GetVisualizationFlag());
        }

        /// <summary>
        /// Marks an anchor as being manipulated by gizmo to exclude from fusion
        /// </summary>
        public void SetAnchorManipulated(Guid anchorId, bool isManipulated)
        {
            // The set is keyed by logical id; adding a duplicate or removing an absent id changes
            // nothing.
            if (isManipulated)
            {
                _manipulatedAnchors.Add(anchorId);
            }
            else
            {
                _manipulatedAnchors.Remove(anchorId);
            }
        }

        /// <summary>
        /// Checks if an anchor is currently being manipulated
        /// </summary>
        private bool IsAnchorBeingManipulated(ARAnchor anchor)
        {
            // Finds the logical id by scanning for the anchor value, so each fusion pass costs
            // time that grows with the square of the anchor count.
            foreach (var kv in _anchors)
            {
                if (kv.Value == anchor)
                {
                    return _manipulatedAnchors.Contains(kv.Key);
                }
            }
            return false;
        }

        /// <summary>
        /// Moves an existing anchor to new world coordinates
        /// </summary>
        /// <param name="logicalId">ID of anchor to move</param>
        /// <param name="worldPos">New world position</param>
        /// <param name="worldRot">New world rotation</param>
        /// <returns>True if successful</returns>
        public async Task<bool> MoveAnchorAsync(Guid logicalId, Vector3 worldPos, Quaternion worldRot)
        {
            // Needs a live anchor for the id; a record without one cannot be moved.
            if (!_anchors.TryGetValue(logicalId, out var oldAr) || oldAr == null || anchorManager == null) return false;

            var pose = new Pose(worldPos, worldRot);
            // The new anchor is created first, so a failed add leaves the old anchor, the record
            // and the persisted id unchanged.
            var addResult = await anchorManager.TryAddAnchorAsync(pose);
            if (!addResult.status.IsSuccess() || addResult.value == null)
            {
                Debug.LogError($"[WorldLock] Move failed; TryAddAnchorAsync: {addResult.status}");
                return false;
            }
            ARAnchor newAr = addResult.value;
            newAr.gameObject.name = oldAr.gameObject.name;

            var rec = _records.Find(r => r.logicalId == logicalId);
            if (rec != null)
            {
                if (config != null && config.enableMetaPersistence && AF6PersistenceService.IsPersistenceSupported(anchorManager))
                {
                    // Erase old persisted id if present
                    if (!string.IsNullOrEmpty(rec.platformUuid) && AF6PersistenceService.TryParseSerializableGuid(rec.platformUuid, out var oldPid))
                    {
                        var ok = await AF6PersistenceService.EraseAsync(anchorManager, oldPid);
                        if (!ok) Debug.LogWarning("[WorldLock] Erase old persisted id failed.");
                    }
                    var save = await AF6PersistenceService.SaveAsync(anchorManager, newAr);
                    if (save.Item1) rec.platformUuid = AF6PersistenceService.ToString(save.Item2);
                }

                rec.arTrackableId = newAr.trackableId.ToString();
                rec.lastKnownWorldPose = new SerializablePose(worldPos, worldRot);

                // Update stored reference relationship to maintain world alignment
                var newAnchorMat = Matrix4x4.TRS(worldPos, worldRot, Vector3.one);
                var refMat = Matrix4x4.TRS(worldReference.position, worldReference.rotation, Vector3.one);
                var refFrame = newAnchorMat.inverse * refMat;
                rec.referenceFromAnchor = SerializableMatrix4x4.FromMatrix(refFrame);
                rec.lastUpdatedUtc = DateTime.UtcNow;
            }

            // The old anchor is destroyed only after the record is updated; the maps then point at
            // the new anchor with a fresh age.
            if (oldAr) Destroy(oldAr.gameObject);
            _anchors[logicalId] = newAr;
            _poseAges[logicalId] = 0f;
            _lastPos[logicalId] = worldPos;

            // Reinitialize anchor label with updated record
            if (rec != null)
            {
                InitializeAnchorGizmo(newAr, rec);
            }

            // The list is saved even when no record matched the id.
            AnchorJsonStore.SaveAll(_records);
            return true;
        }

        /// <summary>
        /// Sets the world reference transform and updates all anchor offsets
        /// </summary>
        /// <param name="position">New world reference position</param>
        /// <param name="rotation">New world reference rotation</param>
        public void SetWorldReference(Vector3 position, Quaternion rotation)
        {
            Debug.Log($"[WorldLock] Setting world reference to {position}, {rotation}");
            worldReference.SetPositionAndRotation(position, rotation);

            // Update all anchor offsets to maintain world alignment
            var newRefMat = Matrix4x4.TRS(position, rotation, Vector3.one);

            // Every live anchor's offset is recomputed from its current pose, so the next fusion
            // pass reproduces the pose set here instead of pulling it back; records without a live
            // anchor keep their old offset.
            foreach (var record in _records)
            {
                if (_anchors.TryGetValue(record.logicalId, out var anchor) && anchor != null)
                {
                    // Calculate new reference-from-anchor matrix
                    var anchorMat = Matrix4x4.TRS(anchor.transform.position, anchor.transform.rotation, Vector3.one);
                    var newRefFromAnchorMat = anchorMat.inverse * newRefMat;
                    record.referenceFromAnchor = SerializableMatrix4x4.FromMatrix(newRefFromAnchorMat);

                    Debug.Log($"[WorldLock] Updated anchor {record.logicalId} offset to new reference");
                }
            }

            // Save updated records
            AnchorJsonStore.SaveAll(_records);
            Debug.Log($"[WorldLock] World reference moved, {_records.Count} anchor offsets updated");

            // Notify subscribers of the world reference change
            OnWorldReferenceUpdated?.Invoke(new Pose(position, rotation));
        }

        /// <summary>
        /// Deletes an anchor and removes it from persistence
        /// </summary>
        /// <param name="logicalId">ID of anchor to delete</param>
        /// <returns>True if successful</returns>
        public async Task<bool> DeleteAnchorAsync(Guid logicalId)
        {
            // Returns false when the id has no live anchor, leaving any record for it in place.
            if (!_anchors.TryGetValue(logicalId, out var ar) || ar == null) return false;

            var rec = _records.Find(r => r.logicalId == logicalId);
            // The platform erase runs only when persistence is on and supported and the stored id
            // parses; an erase failure is logged and the local delete still goes ahead.
            if (rec != null && !string.IsNullOrEmpty(rec.platformUuid) && config != null && config.enableMetaPersistence && AF6PersistenceService.IsPersistenceSupported(anchorManager) && AF6PersistenceService.TryParseSerializableGuid(rec.platformUuid, out var pid))
            {
                var ok = await AF6PersistenceService.EraseAsync(anchorManager, pid);
                if (!ok) Debug.LogWarning("[WorldLock] Erase persisted id failed.");
            }

            Destroy(ar.gameObject);
            _anchors.Remove(logicalId);
            int idx = _records.FindIndex(r => r.logicalId == logicalId);
            if (idx >= 0) _records.RemoveAt(idx);
            AnchorJsonStore.SaveAll(_records);
            return true;
        }

        /// <summary>
        /// Deletes all anchors and clears the reference frame
        /// </summary>
        /// <returns>Number of anchors deleted</returns>
        public async Task<int> DeleteAllAnchorsAsync()
        {
            Debug.Log("[WorldLock] Deleting all anchors...");
            int deletedCount = 0;

            // Delete each anchor properly
            var logicalIds = new List<Guid>(_anchors.Keys);
            foreach (var logicalId in logicalIds)
            {
                if (await DeleteAnchorAsync(logicalId))
                {
                    deletedCount++;
                }
            }

            // Force cleanup of any remaining anchor objects in the scene
            if (anchorManager != null)
            {
                // Then removes every ARAnchor still found in the scene through the manager,
                // including unmatched ones logged by OnAnchorsChanged; both kinds add to the
                // returned count.
                var remainingAnchors = FindObjectsByType<ARAnchor>(FindObjectsSortMode.None);
                foreach (var anchor in remainingAnchors)
                {
                    if (anchorManager.TryRemoveAnchor(anchor))
                        deletedCount++;
                    else
                        Debug.LogWarning($"[WorldLock] Failed to remove ARFoundation anchor {anchor.trackableId}");
                }
            }

            // Clear all state completely
            _anchors.Clear();
            // All maps and records are emptied and an empty list is written, so the next start
            // loads no records.
            _poseAges.Clear();
            _lastPos.Clear();
            _records.Clear();

            // Save cleared state
            AnchorJsonStore.SaveAll(_records);

            Debug.Log($"[WorldLock] Deleted {deletedCount} anchors total, cleared all anchor data");
            return deletedCount;
        }

        // ---------- World Reference Management ----------

        /// <summary>
        /// Applies world reference directly
        /// </summary>
        private void ApplyWorldReference(Pose targetReference, float deltaTime)
        {
            // Set world reference directly
            worldReference.SetPositionAndRotation(targetReference.position, targetReference.rotation);
            
            // Check if world reference changed significantly and notify subscribers
            const float positionThreshold = 0.001f; // 1mm position change threshold
            const float rotationThreshold = 0.1f; // 0.1 degree rotation change threshold
            
            // Compared against the last pose that triggered a notification, not the previous
            // frame, so a slow drift of 0.4 mm per frame fires the event on the third frame, once
            // the total passes 1 mm.
            if (Vector3.Distance(previousPose.position, targetReference.position) > positionThreshold ||
                Quaternion.Angle(previousPose.rotation, targetReference.rotation) > rotationThreshold)
            {
                OnWorldReferenceUpdated?.Invoke(targetReference);
                // Stored from the transform after the set, so the next comparison starts from the
                // notified pose.
                previousPose = new Pose(worldReference.position, worldReference.rotation);
            }
        }
        
        /// <summary>
        /// Starts as the default Pose and is only written when a notification fires.
        /// </summary>
        private Pose previousPose;

        /// <summary>
        /// Fuses multiple world reference predictions by averaging
        /// </summary>
        private Pose FuseWorldReferences(List<Pose> referencePredictions)
        {
            // An empty list returns the default Pose; UpdateFusion never passes one, since it
            // fuses only a non-empty tier.
            if (referencePredictions.Count == 0)
                return new Pose();

            if (referencePredictions.Count == 1)
                return referencePredictions[0];

            // Calculate average position
            var avgPosition = Vector3.zero;
            // Rotations are averaged through their forward and up axes rather than their
            // quaternion components: two references yawed 0° and 90° give a forward sum of (1, 0,
            // 1), which normalizes to a 45° yaw.
            var avgForward = Vector3.zero;
            var avgUp = Vector3.zero;

            foreach (var prediction in referencePredictions)
            {
                avgPosition += prediction.position;
                avgForward += prediction.rotation * Vector3.forward;
                avgUp += prediction.rotation * Vector3.up;
            }

            avgPosition /= referencePredictions.Count;
            // The averaged forward and up need not be perpendicular when the references disagree
            // in tilt; projecting forward onto the plane of up makes them an orthogonal pair for
            // LookRotation.
            avgForward = avgForward.normalized;
            avgUp = avgUp.normalized;

            // Project forward onto the plane perpendicular to the averaged up vector
            avgForward = Vector3.ProjectOnPlane(avgForward, avgUp).normalized;
            
            // Rebuild clean rotation from forward and up vectors
            var avgRotation = Quaternion.LookRotation(avgForward, avgUp);

            return new Pose(avgPosition, avgRotation);
        }

        /// <summary>
        /// Exports an anchor's platform persistence data for networked sharing (ARFoundation 6.2+)
        /// </summary>
        /// <param name="logicalId">Logical ID of the anchor to export</param>
        /// <returns>Tuple of (success, data bytes)</returns>
        public async Task<(bool success, byte[] data)> ExportAnchorAsync(Guid logicalId)
        {
            // Export needs a live anchor and platform sharing support; otherwise it returns false
            // with null data and does not call the service.
            if (!_anchors.TryGetValue(logicalId, out var ar) || ar == null)
            {
                return (false, null);
            }

            if (!AF6PersistenceService.IsSharingSupported(anchorManager))
            {
                return (false, null);
            }

            return await AF6PersistenceService.TryExportAsync(anchorManager, ar);
        }

        /// <summary>
        /// Imports a networked anchor using platform persistence data (ARFoundation 6.2+)
        /// </summary>
        /// <param name="data">Persistence data from another device</param>
        /// <param name="label">Optional label for the imported anchor</param>
        /// <returns>New anchor record, or null if failed</returns>
        public async Task<AnchorRecord> ImportAnchorAsync(byte[] data, string label = "shared")
        {
            if (!AF6PersistenceService.IsSharingSupported(anchorManager))
            {
                return null;
            }

            var importResult = await AF6PersistenceService.TryImportAsync(anchorManager, data);
            // The imported anchor is adopted only if the service reports success and returns an
            // anchor.
            if (!importResult.Item1 || importResult.Item2 == null)
            {
                return null;
            }

            // A null label is stored as shared, while an empty string stays empty.
            ARAnchor newAr = importResult.Item2;

            // Optionally persist this imported anchor for this device
            string persistedIdStr = string.Empty;
            // Saving for this device is optional; without it the record has an empty platform id
            // and is not restored on the next start.
            if (config != null && config.enableMetaPersistence && AF6PersistenceService.IsPersistenceSupported(anchorManager))
            {
                var save = await AF6PersistenceService.SaveAsync(anchorManager, newAr);
                if (save.Item1)
                {
                    persistedIdStr = AF6PersistenceService.ToString(save.Item2);
                }
            }

            // Create logical record
            var rec = new AnchorRecord
            {
                logicalId = Guid.NewGuid(),
                arTrackableId = newAr.trackableId.ToString(),
                platformUuid = persistedIdStr,
                lastKnownWorldPose = SerializablePose.FromPose(new Pose(newAr.transform.position, newAr.transform.rotation)),
                referenceFromAnchor = SerializableMatrix4x4.FromMatrix(Matrix4x4.TRS(newAr.transform.position, newAr.transform.rotation, Vector3.one).inverse * Matrix4x4.TRS(worldReference.position, worldReference.rotation, Vector3.one)),
                userLabel = label ?? "shared",
                createdUtc = DateTime.UtcNow,
                lastUpdatedUtc = DateTime.UtcNow
            };

            // Registered like a created anchor, with the offset taken from the imported anchor's
            // current pose against the current reference at unit scale, and then the records are
            // written to JSON.
            _records.Add(rec);
            _anchors[rec.logicalId] = newAr;
            _poseAges[rec.logicalId] = 0f;
            _lastPos[rec.logicalId] = newAr.transform.position;
            AnchorJsonStore.SaveAll(_records);

            return rec;
        }

        public void EnableVisualization(bool flag)
        {
            visualizationFlag = flag;

            // Toggle anchor gizmo visibility
            var gizmos = FindObjectsByType<UI.AnchorUpdater>(FindObjectsSortMode.None);
            // For each AnchorUpdater, the GameObject of the first MeshRenderer among its children,
            // inactive ones included, is switched on or off; searching inactive children is what
            // lets a hidden mesh be shown again.
            foreach (var gizmo in gizmos)
            {
                var mr = gizmo.gameObject.GetComponentInChildren<MeshRenderer>(true);
                if (mr != null)
                    mr.gameObject.SetActive(visualizationFlag);
            }

            // World reference visualizer
            var wrVis = GetComponent<UI.WorldReferenceVisualizer>();
			// The reference visualizer is looked up only on this same GameObject.
			if (wrVis != null) wrVis.EnableVisualization(visualizationFlag);
        }

        public bool GetVisualizationFlag() => visualizationFlag;
    }
}
