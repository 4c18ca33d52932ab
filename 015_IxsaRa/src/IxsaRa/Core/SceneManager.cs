/*
 * Keeps one active scene in step across a networked session. A scene ID, set locally or arriving
 * through a network property, triggers a queued tear-down of the previous scene and a staged load
 * of the new one. The load fetches a scene description from the database, then loads Nexus models,
 * GLoD models, an additive Unity scene and a fixed sequence of feature managers, reporting each
 * phase to a shared progress accumulator. A single in-progress flag, used by the load, reload and
 * abort paths, makes later scene changes wait until the current one ends. It also fetches the
 * sorted scene list after sign-in, cycles through that list, and computes scene centre and size
 * from the loaded models.
 */
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Database;
using TelneMex;
using UnityEngine.InputSystem;
using LayerControl;

// glue code to scene specific objects and functionalities
namespace IxsaRa.Core
{
    /// <summary>
    /// Process-wide singleton reachable through instance; a second copy removes itself in Awake.
    /// </summary>
    public class SceneManager : NetworkObject
    {
        /// <summary>
        /// Networked scene ID; ApplyActiveSceneID is passed to its constructor and is the only
        /// route from a new ID into the load sequence.
        /// </summary>
        private NetworkProperty<string> activeSceneID;

        /// <summary>
        /// Prefix used only for the build-index check in InitLocalScene; loading itself goes by the
        /// bare file name.
        /// </summary>
        [SerializeField]
        private string localScenePath = "Scenes/";
        /// <summary>
        /// Stays null until the first successful list fetch, so GetSceneReferenceList and
        /// ToggleScene need the list to have arrived.
        /// </summary>
        private SceneList sceneList = null;
        /// <summary>
        /// Null while no scene is active, after a failed description fetch, and briefly in
        /// OnReadyEvent to force a fresh load.
        /// </summary>
        private SceneDescription activeSceneDescription = null;
        /// <summary>
        /// The additively loaded Unity scene, if any; reset to null only after a successful unload.
        /// </summary>
        private Scene? activeLocalScene = null;
        public UnityEvent<List<SceneReference>> availableSceneListHasChangedEvent = new UnityEvent<List<SceneReference>>();
        public UnityEvent<bool> availableSceneListReceivedEvent = new UnityEvent<bool>();
        public UnityEvent<Scene?> localSceneLoadedEvent = new UnityEvent<Scene?>();
        public UnityEvent sceneInitDoneEvent = new UnityEvent();

        /// <summary>
        /// Set while a scene change is running; ApplyActiveSceneIDAsync and OnReloadScene both read
        /// it, and only InitializeScene and AbortSceneLoad clear it.
        /// </summary>
        private bool sceneUpdateInProgressFlag = false;

        public static SceneManager instance { get; private set; }

        private InputAction reloadSceneAction;

        [SerializeField]
        private bool isSceneLoaded = false;

        /// <summary>
        /// Stops a second reload key press from starting while a reload is still awaiting.
        /// </summary>
        private bool reloading = false;

        public bool IsSceneLoaded { get { return isSceneLoaded; } }

        protected override void Awake()
        {
            // Destroy(this) removes only this component, leaving its GameObject in place.
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            else
            {
                instance = this;
            }

            // The network property and the listeners are set up before base.Awake runs.
            activeSceneID = new NetworkProperty<string>(ApplyActiveSceneID);
            AddProperty("activeSceneID", activeSceneID);

            ready.AddListener(OnReadyEvent);
            ApplicationManager.instance.sessionStateChangedEvent.AddListener(OnSessionStateChangedEvent);

            base.Awake();

            availableSceneListReceivedEvent.AddListener(ApplicationStartControl.instance.OnAvailableSceneListReceivedEvent);

            //Key Bindings/Behaviour
            reloadSceneAction = ApplicationManager.instance.ixsaraIA.FindAction("ReloadScene");
            // The action is looked up by name in the application's input asset, so the binding
            // must exist there.
            reloadSceneAction.performed += OnReloadScene;
        }

        private async void OnReloadScene(InputAction.CallbackContext context)
        {
            // A reload needs an active description and no scene change in flight. It rebuilds the
            // same scene without going through the network property.
            if (reloading || activeSceneDescription == null || sceneUpdateInProgressFlag)
            {
                return;
            }
            reloading = true;
            // Taking ownership first lets the IsOwnedByMe checks in ClearExistingScene and
            // InitModules take the owner branch.
            TakeOwnership();
            await ClearExistingScene();
            await InitializeScene();
            reloading = false;
        }

        private void OnReadyEvent()
        {
            // Only the owner, and only in the SCENE session state, pushes the room's scene ID once
            // the network object is ready.
            if (ApplicationManager.instance.GetSessionState() == ApplicationManager.SessionState.SCENE)
            {
                if (IsOwnedByMe())
                {
                    // With the description cleared, ApplyActiveSceneIDAsync neither treats the ID
                    // as already active nor runs a clear before loading.
                    activeSceneDescription = null;
                    SetActiveSceneID(RoomManager.instance.GetActiveRoomDescription().sceneId);
                }
            }
        }

        private void OnSessionStateChangedEvent(ApplicationManager.SessionState newState, ApplicationManager.SessionState oldState)
        {
            // The scene list is fetched only on the LOGIN to LOBBY transition (after sign-in), not
            // on later state changes.
            if (oldState == ApplicationManager.SessionState.LOGIN && newState == ApplicationManager.SessionState.LOBBY)
            {
                GetAvailableOnlineSceneList();
            }
        }

        /// <summary>
        /// Null IDs are ignored. Otherwise the ID is written into the room description, stored
        /// back, and then set on the network property under this client's ownership.
        /// </summary>
        public void SetActiveSceneID(string sceneID)
        {
            Debug.Log("SetActiveSceneID: " + sceneID);
            if (sceneID == null)
            {
                return;
            }
            RoomDescription roomDescription = RoomManager.instance.GetActiveRoomDescription();
            roomDescription.sceneId = sceneID;
            RoomManager.instance.SetActiveRoomDescription(roomDescription);

            TakeOwnership();
            activeSceneID.Set(sceneID);
        }

        /// <summary>
        /// Wraps the Nexus loader's onAllLoaded event in a task. The listener removes itself after
        /// its first call, so later loads don't complete a finished task.
        /// </summary>
        private Task InitNexus()
        {
            Debug.Log("Start loading Nexus objects!");
            var tcs = new TaskCompletionSource<bool>();

            UnityAction<List<GameObject>> finished = null;
            finished = (List<GameObject> _) =>
            {
                Debug.Log($"All Nexus objects loaded");
                tcs.SetResult(true);
                NexusLoaderManager.instance.loader.onAllLoaded.RemoveListener(finished);
            };

            NexusLoaderManager.instance.loader.onAllLoaded.AddListener(finished);

            NexusLoaderManager.instance.TryLoad();

            // If everything was already loaded, onAllLoaded may not fire again, so the task is
            // completed here, unless the event has fired already (a refused licence reports at once).
            if (NexusLoaderManager.instance.AllLoaded() && !tcs.Task.IsCompleted)
            {
                finished.Invoke(null);
            }

            return tcs.Task;
        }

        /// <summary>
        /// The task completes only when the GLoD manager calls back, so InitializeScene stays on
        /// this phase until then.
        /// </summary>
        private Task InitGLoD()
        {
            Debug.Log("Start loading GLoD objects!");
            var tcs = new TaskCompletionSource<bool>();

            // request asynchronous loading
            GLoDLoaderManager.instance.TryLoad(() => { tcs.SetResult(true); });

            return tcs.Task;
        }

        /// <summary>
        /// Loads the description's Unity scene additively. Returns early with no event when the
        /// name is blank, when the scene is not in the build (for example "Scenes/" plus "Lab"
        /// checks "Scenes/Lab"), or when it is already loaded.
        /// </summary>
        private async Task InitLocalScene()
        {
            Debug.Log("Start loading local scene!");
            if (string.IsNullOrWhiteSpace(activeSceneDescription.localSceneFileName))
            {
                return;
            }
            if (SceneUtility.GetBuildIndexByScenePath(localScenePath + activeSceneDescription.localSceneFileName) < 0)
            {
                Debug.Log("Local scene file " + activeSceneDescription.localSceneFileName + " is missing or invalid!");
                return;
            }

            if (activeLocalScene == UnityEngine.SceneManagement.SceneManager.GetSceneByName(activeSceneDescription.localSceneFileName))
            {
                Debug.Log("Local scene " + activeSceneDescription.localSceneFileName + " already loaded.");
                return;
            }
            // This lookup is taken before loading starts, so the loop below looks the scene up
            // again by name until it reports isLoaded.
            activeLocalScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(activeSceneDescription.localSceneFileName);
            AsyncOperation asyncLoad = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(activeSceneDescription.localSceneFileName, LoadSceneMode.Additive);
            await WaitForLocalSceneLoad(asyncLoad);
            while (activeLocalScene.Value.isLoaded == false)
            {
                await Task.Yield();
                activeLocalScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(activeSceneDescription.localSceneFileName);
            }
            // Listeners get the loaded scene only on a real load, never on the early-return paths.
            localSceneLoadedEvent.Invoke(activeLocalScene);
        }

        /// <summary>
        /// Turns the AsyncOperation's completed event into an awaitable task.
        /// </summary>
        private Task WaitForLocalSceneLoad(AsyncOperation asyncLoad)
        {
            var tcs = new TaskCompletionSource<bool>();
            asyncLoad.completed += (AsyncOperation _) => { tcs.SetResult(true); };
            return tcs.Task;
        }

        /// <summary>
        /// Runs the per-feature managers in a fixed order. Textures and behaviour/animation data
        /// start first. The annotation, instruction and content-frame managers get the scene ID and
        /// editable flag. Only the POI init and the owner's scene-object load are awaited.
        /// </summary>
        private async Task InitModules()
        {
            Debug.Log("Start loading modules!");

            TexturesLoaderManager.instance.TryLoad();

            LoadBehaviourObjects();

            ObjectDraggingManager.instance.Init();

            VideoAvatarObjectManager.instance.Init();

            VisualizationObjectManager.instance.Init();

            // initialize LabelAnnotationManager
            LabelAnnotationsManager.instance.Init(activeSceneDescription.id, activeSceneDescription.editable);

            // initialize InstructionManager
            InstructionsManager.instance.Init(activeSceneDescription.id, activeSceneDescription.editable);

            // initialize ContentFrameManager
            ContentFramesManager.instance.Init(activeSceneDescription.id, activeSceneDescription.editable);

            PortalLoaderManager.instance.Init();

            // initilize FixtureManager
            Fixtures.FixtureManager.instance.Init();

            // initialize POIManager
            await POI.POIManager.instance.Init();

            //init ClippingPlaneManager
            ClippingPlane.ClippingPlaneManager.instance.Init();

            // Uses the networked ID rather than the description's id; both come from the same
            // sceneID on the normal load path.
            SceneObjects.SceneObjectManager.instance.Init(activeSceneID.Get());

            // Only the owner loads persisted scene objects from the description URL.
            if (IsOwnedByMe())
            {
                Debug.Log("I am Scene Owner - clearing and initializing SceneObjects");
                await SceneObjects.SceneObjectManager.instance.Load(activeSceneDescription.sceneObjectsUrl);
            }
        }

        /// <summary>
        /// Runs five phases, each registered with weight 1. With the "Loading Scene..." step and,
        /// if a previous scene was cleared, "Cleaning up...", that makes 7, the weight set in
        /// ApplyActiveSceneIDAsync. Without a prior scene the total is 6.
        /// </summary>
        private async Task InitializeScene()
        {
            int _id = LoadingProgressAccumulator.Instance.RegisterProcess("Loading Nexus Models...", 1f);
            //Load Nexus Models
            await InitNexus();
            LoadingProgressAccumulator.Instance.CompleteProcess(_id);

            _id = LoadingProgressAccumulator.Instance.RegisterProcess("Loading Models...", 1f);
            // load GLoD objects
            await InitGLoD();
            LoadingProgressAccumulator.Instance.CompleteProcess(_id);

            _id = LoadingProgressAccumulator.Instance.RegisterProcess("Initializing Scene...", 1f);
            //The local scene needs to be loaded first
            await InitLocalScene();
            LoadingProgressAccumulator.Instance.CompleteProcess(_id);

            _id = LoadingProgressAccumulator.Instance.RegisterProcess("Initializing Modules...", 1f);
            await InitModules();
            LoadingProgressAccumulator.Instance.CompleteProcess(_id);

            Debug.Log("Finished scene loading process!");

            // The flag is cleared and the done event fires before the network sync, so waiting
            // scene changes can start during the sync and lighting phases.
            sceneUpdateInProgressFlag = false;
            isSceneLoaded = true;
            sceneInitDoneEvent.Invoke();

            _id = LoadingProgressAccumulator.Instance.RegisterProcess("Synchronizing...", 1f);
            await WaitUntilNetworkRoomReady();
            LoadingProgressAccumulator.Instance.CompleteProcess(_id);

            // Lighting starts only after the room is ready, and the initial POI is created only
            // for editable scenes.
            LightingAndVisualizationManager.instance.Init();
            if (GetEditableFlag())
            {
                await POI.POIManager.instance.CreateInitialPOIIfNoneSet();
            }
        }

        /// <summary>
        /// Synchronous callback for the network property; it starts the async load and returns
        /// without waiting for it.
        /// </summary>
        private void ApplyActiveSceneID(string sceneID)
        {
            ApplyActiveSceneIDAsync(sceneID);
        }

        /// <summary>
        /// Async void, so exceptions here are not seen by the property callback that started it.
        /// </summary>
        private async void ApplyActiveSceneIDAsync(string sceneID)
        {
            Debug.Log("ApplyActiveSceneID: " + sceneID + " | " + (activeSceneDescription == null) + " | " + sceneUpdateInProgressFlag);
            // After each wait the flag is checked again, so when several pending changes are
            // released together, only one goes ahead and the rest wait again.
            do
            {
                await WaitUntilPendingSceneUpdateFinished();
            } while (sceneUpdateInProgressFlag);
            // Requesting the ID that is already active does nothing, unless OnReadyEvent cleared
            // the description first.
            if (activeSceneDescription != null && activeSceneDescription.id == sceneID)
            {
                Debug.Log($"Scene <{activeSceneDescription.sceneName}> is already active!");
                return;
            }

            sceneUpdateInProgressFlag = true;
            if (activeSceneDescription != null)
            {
                Debug.Log("ApplyActiveSCeneIDAsync " + sceneID + ", active " + activeSceneDescription?.id + "--> clear existing");
                await ClearExistingScene();
            }

            // now initialize loading
            LoadingProgressAccumulator.Instance.SetExpectedWeight(7f);
            int _id = 0;
            await WaitUntilNetworkRoomReady();

            // The flag is already set before the clear and stays set through the room wait, so a
            // second change arriving during that wait sees a load in progress.
            sceneUpdateInProgressFlag = true;
            isSceneLoaded = false;
            _id = LoadingProgressAccumulator.Instance.RegisterProcess("Loading Scene...", 1f);
            // The progress step is completed whether or not the fetch succeeds. On failure the
            // description is dropped and the flag released, so queued changes can go ahead.
            RequestSceneDescriptionFromDB(sceneID, async (bool success) =>
            {
                LoadingProgressAccumulator.Instance.CompleteProcess(_id);
                if (success == false)
                {
                    activeSceneDescription = null;
                    AbortSceneLoad();
                    return;
                }

                await InitializeScene();
            });
        }

        /// <summary>
        /// Thin wrapper so the load sequence can await the network manager's room-ready signal.
        /// </summary>
        private async Task WaitUntilNetworkRoomReady()
        {
            await NetworkManager.instance.WaitUntilRoomReady();
        }

        /// <summary>
        /// Bridges a coroutine into a task. If the flag is already clear, the coroutine finishes
        /// during StartCoroutine, before its first yield.
        /// </summary>
        private Task WaitUntilPendingSceneUpdateFinished()
        {
            var tcs = new TaskCompletionSource<bool>();
            StartCoroutine(WaitUntilPendingSceneUpdateFinishedCoroutine(tcs));
            return tcs.Task;
        }

        /// <summary>
        /// Polls once per frame and logs every frame it keeps waiting.
        /// </summary>
        private System.Collections.IEnumerator WaitUntilPendingSceneUpdateFinishedCoroutine(TaskCompletionSource<bool> tcs)
        {
            while (sceneUpdateInProgressFlag == true)
            {
                Debug.Log("waiting for active scene init process to finish ...");
                yield return null;
            }
            tcs.SetResult(true);
        }

        /// <summary>
        /// Releases the in-progress flag after a failed description fetch, so queued
        /// ApplyActiveSceneIDAsync calls can resume.
        /// </summary>
        private void AbortSceneLoad()
        {
            sceneUpdateInProgressFlag = false;
            isSceneLoaded = true;
        }

        /// <summary>
        /// Completes when the GLoD manager reports its clear finished.
        /// </summary>
        private Task<bool> ClearGLoDManager()
        {
            var tcs = new TaskCompletionSource<bool>();
            GLoDLoaderManager.instance.Clear(() => { tcs.SetResult(true); });
            return tcs.Task;
        }

        /// <summary>
        /// Nothing happens when no local scene is tracked or the tracked scene is not loaded; in
        /// the second case activeLocalScene keeps its value.
        /// </summary>
        private async Task ClearLocalScene()
        {
            if (activeLocalScene == null || activeLocalScene.Value.isLoaded == false)
            {
                if (activeLocalScene == null)
                {
                    Debug.Log("no active local scene");
                }
                else
                {
                    Debug.Log("Active scene not loaded: " + activeLocalScene.Value.isLoaded);
                }
                return;
            }
            await UnloadLocalSceneTask(activeLocalScene.Value);

            // Cleared after unloading so a later InitLocalScene does not mistake the stale handle
            // for the requested scene.
            activeLocalScene = null;
        }

        /// <summary>
        /// The parameter shadows the field of the same name. UnloadAllEmbeddedSceneObjects is
        /// passed so the unload also removes embedded objects.
        /// </summary>
        private Task UnloadLocalSceneTask(Scene activeLocalScene)
        {
            var tcs = new TaskCompletionSource<bool>();
            UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(activeLocalScene, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects).completed +=
             (AsyncOperation _) => { tcs.SetResult(true); };

            return tcs.Task;
        }

        /// <summary>
        /// Enqueues a marker action that completes the task, so the await lasts until the queue
        /// reaches and runs that marker.
        /// </summary>
        private Task WaitForAsyncActionQueue()
        {
            var tcs = new TaskCompletionSource<bool>();
            AsyncActionQueue.Instance.Enqueue(() =>
            {
                tcs.SetResult(true);
                return Task.CompletedTask;
            });
            return tcs.Task;
        }

        /// <summary>
        /// Tears the scene down in roughly the reverse order of loading. The owner destroys the
        /// networked scene objects first. Pending queued actions are drained before feature
        /// managers are cleared. The awaited GLoD clear and local-scene unload come last.
        /// </summary>
        private async Task ClearExistingScene()
        {
            int _id = LoadingProgressAccumulator.Instance.RegisterProcess("Cleaning up...", 1f);
            if (IsOwnedByMe())
            {
                Debug.Log("I am Scene Owner - clearing SceneObjects");
                // Only the owner destroys the networked scene objects, matching the owner-only
                // load in InitModules.
                connection.DestroySceneObjects();
            }
            Debug.Log("Waiting until GLoD Queue runs dry");
            await WaitForAsyncActionQueue();

            Debug.Log("Start clearing prior modules!");

            ViewingSetupModule.ViewingSetupManager.instance.GetViewingSetup().ClearSkymapDict();

            CameraRaycastObjectRegistration.instance.Clear();

            // LightingAndVisualization
            LightingAndVisualizationManager.instance.Clear();

            ObjectDraggingManager.instance.Clear();

            SubgroupManager.instance.Clear();

            VideoAvatarObjectManager.instance.Clear();

            VisualizationObjectManager.instance.Clear();

            MaterialOverrideSwitcher.instance.Clear();

            // clear LabelAnnotationManager
            LabelAnnotationsManager.instance.Clear();

            //clear InstructionsManager
            InstructionsManager.instance.Clear();

            //clear ContentFramesManager
            ContentFramesManager.instance.Clear();

            PortalLoaderManager.instance.Clear();

            // clear FixtureManager
            Fixtures.FixtureManager.instance.Clear();

            AnimationLinker.instance.Clear();

            // clear the POIs
            POI.POIManager.instance.Clear();

            AudioContent.AudioContentManager.instance.Clear();

            ClippingPlane.ClippingPlaneManager.instance.Clear();

            SceneObjects.SceneObjectManager.instance.Clear();

            Debug.Log("Start clearing prior Nexus objects!");
            // The Nexus clear is called synchronously; GLoD and the local scene are awaited
            // because they complete through callbacks.
            NexusLoaderManager.instance.Clear();

            Debug.Log("Start clearing prior GLoD objects!");
            await ClearGLoDManager();

            Debug.Log("Start clearing prior local scene!");
            await ClearLocalScene();

            Debug.Log("Finished clearing existing scene.");
            LoadingProgressAccumulator.Instance.CompleteProcess(_id);
        }

        /// <summary>
        /// Moves through the scene list by inc and wraps to the opposite end. With three scenes, +1
        /// from index 2 gives 0 and -1 from index 0 gives 2. A step of +5 from index 0 also gives
        /// 0, not 2. Needs an active description and the scene list, and does nothing if the active
        /// scene is not in the list.
        /// </summary>
        public void ToggleScene(int inc)
        {
            int? currentIdx = GetSceneReferenceIdxBySceneID(GetActiveSceneDescription().id);
            if (currentIdx != null)
            {
                currentIdx += inc;
                if (currentIdx < 0)
                {
                    currentIdx = GetSceneReferenceList().Count - 1;
                }
                else if (currentIdx >= GetSceneReferenceList().Count)
                {
                    currentIdx = 0;
                }
                SetActiveSceneID(GetSceneReferenceList()[(int)currentIdx].id);
            }
        }

        /// <summary>
        /// Starts the clear without awaiting it, so the caller returns before teardown completes.
        /// </summary>
        public void ClearActiveScene()
        {
            ClearExistingScene();
        }

        public bool GetSceneInitInProgressFlag()
        {
            return sceneUpdateInProgressFlag;
        }

        private void InitObjectAppearanceSettings()
        {

        }

        private void InitMagicLens()
        {

        }

        private void InitWebView()
        {

        }

        /// <summary>
        /// A centre of length zero triggers a recalculation. If neither model type supplies a
        /// centre, the result stays zero and is recomputed on every call.
        /// </summary>
        public Vector3 GetSceneCenter()
        {
            if (activeSceneDescription.sceneCenter.magnitude == 0)
            {
                CalcSceneCenter();
            }
            return activeSceneDescription.sceneCenter;
        }

        /// <summary>
        /// Uses whichever model centre exists, the midpoint of both when both do (for example
        /// (0,0,0) and (2,4,0) give (1,2,0)), or zero when neither does. The result is stored in
        /// the description.
        /// </summary>
        private void CalcSceneCenter()
        {
            Vector3 sceneCenter = Vector3.zero;

            Vector3? nexusCenter = NexusLoaderManager.instance.GetCenterOffAllNexusObjects();
            Vector3? glodCenter = GLoDLoaderManager.instance.GetCenterOffAllModelObjects();

            Debug.Log("CalcSceneCenter: " + nexusCenter + " | " + glodCenter);

            if (nexusCenter.HasValue && !glodCenter.HasValue)
            {
                sceneCenter = nexusCenter.Value;
            }
            else if (!nexusCenter.HasValue && glodCenter.HasValue)
            {
                sceneCenter = glodCenter.Value;
            }
            else if (nexusCenter.HasValue && glodCenter.HasValue)
            {
                sceneCenter = Vector3.Lerp(nexusCenter.Value, glodCenter.Value, 0.5f);
            }

            activeSceneDescription.sceneCenter = sceneCenter;
        }

        /// <summary>
        /// Recalculates when the stored size has the length of (1,1,1), about 1.732. Any vector of
        /// that length, such as (1.732,0,0), also triggers it.
        /// </summary>
        public Vector3 GetSceneDimensions()
        {
            if (activeSceneDescription.sceneDimensions.magnitude == Vector3.one.magnitude)
            {
                CalcSceneDimensions();
            }
            return activeSceneDescription.sceneDimensions;
        }

        /// <summary>
        /// Takes the per-axis maximum when both exist, so (2,1,5) and (3,4,1) give (3,4,5).
        /// Otherwise it uses whichever exists, or zero when neither does. A zero result is not
        /// recalculated on later calls.
        /// </summary>
        private void CalcSceneDimensions()
        {
            Vector3 sceneDimensions = Vector3.zero;

            Vector3? nexusDimensions = NexusLoaderManager.instance.GetDimensionsOffAllNexusObjects();
            Vector3? glodDimensions = GLoDLoaderManager.instance.GetDimensionsOffAllModelObjects();

            Debug.Log("CalcSceneDimensions: " + nexusDimensions + " | " + glodDimensions);

            if (nexusDimensions.HasValue && !glodDimensions.HasValue)
            {
                sceneDimensions = nexusDimensions ?? Vector3.one;
            }
            else if (!nexusDimensions.HasValue && glodDimensions.HasValue)
            {
                sceneDimensions = glodDimensions ?? Vector3.one;
            }
            else if (nexusDimensions.HasValue && glodDimensions.HasValue)
            {
                sceneDimensions.x = Mathf.Max(nexusDimensions.Value.x, glodDimensions.Value.x);
                sceneDimensions.y = Mathf.Max(nexusDimensions.Value.y, glodDimensions.Value.y);
                sceneDimensions.z = Mathf.Max(nexusDimensions.Value.z, glodDimensions.Value.z);
            }

            activeSceneDescription.sceneDimensions = sceneDimensions;
        }

        /// <summary>
        /// Finds the behaviour manager by name under the ApplicationManager's object and clears its
        /// previous objects. It then imports behaviour and animation only from non-blank URLs in
        /// the description.
        /// </summary>
        private void LoadBehaviourObjects()
        {
            GameObject behaviorManager = Utility.Utility.FindRecursive(ApplicationManager.instance.gameObject, "BehaviorManager");

            BehaviorManager behaviourManagerComponent = behaviorManager.GetComponent<BehaviorManager>();

            if (behaviourManagerComponent != null)
            {
                behaviourManagerComponent.ClearbehaviourObjects();
            }

            string urlBehaviour = activeSceneDescription.ralbetorBehaviorUrl;
            string urlAnimation = activeSceneDescription.ralbetorNexusAnimationUrl;

            // behaviour
            if (!string.IsNullOrWhiteSpace(urlBehaviour) && behaviourManagerComponent != null)
            {
                behaviourManagerComponent.ImportFromUrl(urlBehaviour);
            }

            // animation
            if (!string.IsNullOrWhiteSpace(urlAnimation) && AnimationLinker.instance != null)
            {
                AnimationLinker.instance.LoadAnimationFromUrl(urlAnimation);
            }
        }

        /// <summary>
        /// Requires an active description; unlike GetEditableFlag it has no null check.
        /// </summary>
        public string GetActiveSceneID()
        {
            return activeSceneDescription.id;
        }

        public void SetActiveSceneDescription(SceneDescription sceneDescription)
        {
            activeSceneDescription = sceneDescription;
        }

        public SceneDescription GetActiveSceneDescription()
        {
            return activeSceneDescription;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, and requires the list to have been fetched.
        /// </summary>
        public List<SceneReference> GetSceneReferenceList()
        {
            return sceneList.list;
        }

        /// <summary>
        /// Returns the first reference with a matching id, or null when none matches or before the
        /// list has arrived.
        /// </summary>
        public SceneReference GetSceneReferenceBySceneID(string sceneID)
        {
            if (sceneList == null)
            {
                return null;
            }
            foreach (SceneReference sceneReference in GetSceneReferenceList())
            {
                if (sceneReference.id == sceneID)
                {
                    return sceneReference;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the zero-based position of the first matching reference. It returns null for no
        /// match or an empty list.
        /// </summary>
        private int? GetSceneReferenceIdxBySceneID(string sceneID)
        {
            int? idx = null;

            foreach (SceneReference sceneReference in GetSceneReferenceList())
            {
                if (idx == null)
                {
                    idx = 0;
                }
                else
                {
                    idx += 1;
                }
                if (sceneReference.id == sceneID)
                {
                    return idx;
                }
            }
            return null;
        }

        /// <summary>
        /// On error the previous list is kept and no event fires. On success the list is sorted and
        /// stored. Then the received event (true only for the first successful fetch) fires before
        /// the changed event.
        /// </summary>
        private void GetAvailableOnlineSceneList()
        {
            ApplicationManager.instance.database.GetSceneList((SceneList sceneList, string error) =>
            {
                if (error != null)
                {
                    Debug.LogError("Error getting scene list: " + error);
                    return;
                }
                sceneList.Sort();
                bool firstLoad = this.sceneList == null;
                this.sceneList = sceneList;
                availableSceneListReceivedEvent.Invoke(firstLoad);
                availableSceneListHasChangedEvent.Invoke(this.sceneList.list);
            });
        }

        /// <summary>
        /// Fetches "/scenes/&lt;id&gt;/". On success it stores the description and records the ID
        /// under the "SelectedScene" player preference before reporting true. On error it logs to
        /// the console and the on-screen info display and reports false.
        /// </summary>
        private void RequestSceneDescriptionFromDB(string sceneID, Action<bool> success)
        {
            ApplicationManager.instance.database.AccessGet<SceneDescription>("/scenes/" + sceneID + "/", (SceneDescription sd, string error) =>
            {
                if (error != null)
                {
                    Debug.LogError("Error getting scene configuration: " + error);
                    InfoDisplayManager.instance.Log("Error getting scene configuration: " + error);
                    success.Invoke(false);
                    return;
                }
                SetActiveSceneDescription(sd);

                PlayerPrefs.SetString("SelectedScene", sceneID);

                success.Invoke(true);
            });
        }

        /// <summary>
        /// False when no scene is active, so callers need no separate null check.
        /// </summary>
        public bool GetEditableFlag()
        {
            return (activeSceneDescription != null && activeSceneDescription.editable == true);
        }
    }
}
