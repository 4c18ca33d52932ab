/*
 * Loads a scene's points of interest from a database and applies the chosen one on every client:
 * its navigation pose for the local user's role, its camera background, passthrough, audio and
 * subgroup visibility. Which POI is active is shared as a network property that only the owner may
 * set, unless local-only mode applies the change on this client alone. A second networked
 * timestamp makes clients reload the POI list after any database edit. Selection changes that
 * arrive before the list is loaded are held and applied once it arrives. The add, delete, update,
 * pose, transition and screenshot calls write to the database, report progress through the
 * feedback and editing-block events, and then bump that timestamp.
 */
using TelneMex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.AudioContent;
using IxsaRa.CameraExtensions;
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.Navigation;
using IxsaRa.Utility;


namespace IxsaRa.POI
{
    /// <summary>
    /// Keeps track of number POIs, functionality to add, remove, update POIs...
    /// </summary>
    public class POIManager : NetworkObject
    {
        /// <summary>
        /// Singleton reference. Awake sets it only when it is still null, so the first instance to
        /// wake keeps it.
        /// </summary>
        public static POIManager instance { get; private set; }

        /// <summary>
        /// KeepAsIs is an alias with the same value as KEEP_AS_IS, so both map to -1 through the
        /// value dictionary.
        /// </summary>
        public enum POIPassthroughMode
        {
            KEEP_AS_IS,
            OFF,
            ON,
            KeepAsIs = KEEP_AS_IS
        }

        /// <summary>
        /// A local user whose role equals this string ignores POI changes entirely, and ApplyPOI
        /// returns before moving them.
        /// </summary>
        [SerializeField]
        private string ignorePOIRole = "IgnorePOI";

        [SerializeField]
        private Database.Database database;

        [SerializeField]
        private CameraExtensions.CameraMovementController cameraController;

        [SerializeField]
        private bool animateTransition = true;

        [SerializeField]
        private bool audioSupportFlag = true;

        /// <summary>
        /// When true, SetActivePOIID applies the POI on this client only and leaves the networked
        /// activePOIID untouched. Start can override it from saved preferences.
        /// </summary>
        [SerializeField]
        private bool localOnlyPOI = false;

        /// <summary>
        /// Pixel size passed to the screenshot tool when a POI preview image is captured.
        /// </summary>
        [SerializeField]
        private int screenshotWidth = 800;

        [SerializeField]
        private int screenshotHeight = 600;

        /// <summary>
        /// The POIs of the scene, sorted by their order value. GetHighestPOIOrderValue relies on
        /// this order.
        /// </summary>
        public List<POI> availablePOIs = new List<POI>();

        /// <summary>
        /// The POIs that can be activated. ID lookups in ApplyActivePOIID search this list, not
        /// availablePOIs. After a reload both fields refer to the same list object.
        /// </summary>
        private List<POI> activePOIs = new List<POI>();

        /// <summary>
        /// The POI picked for editing. It is separate from activePOI, the POI actually applied to
        /// the user, and the database edit calls use it to find their target.
        /// </summary>
        public POI selectedPOI = null;
        private POI activePOI = null;

        /// <summary>
        /// Set by Init. The next ApplyPose then moves the platform even within thresholds, jumps
        /// instantly rather than animating, and clears the flag.
        /// </summary>
        public bool sceneJustLoaded = false;

        /// <summary>
        /// While true, SetPOIUpdateTimestamp and ApplyPOIUpdateTimestamp do nothing, so
        /// intermediate edits do not make clients reload.
        /// </summary>
        public bool deferDataUpdates = false;

        /// <summary>
        /// The pose of the POI most recently applied. PortUserToActivePose reads it at the end of a
        /// camera path animation.
        /// </summary>
        private POIPose activePose = new POIPose();

        /// <summary>
        /// Maps each passthrough mode to the integer stored in POI data. Filled in Awake and read
        /// by GetPOIPassthroughModeValue.
        /// </summary>
        private Dictionary<POIPassthroughMode, int> poiPassthroughModeValueDict = new Dictionary<POIPassthroughMode, int>();

        /// <summary>
        /// ApplyActivePOIID checks this flag. Until a POI list has been received, the requested ID
        /// is parked in pendingPOIID (-1 meaning none).
        /// </summary>
        private bool poiDataAvailableFlag = false;
        private int pendingPOIID = -1;

        public UnityEvent<List<POI>> availablePOIsChangedEvent = new UnityEvent<List<POI>>();
        public UnityEvent<List<POI>> activePOIsChangedEvent = new UnityEvent<List<POI>>();
        public UnityEvent<POI> selectedPOIChangedEvent = new UnityEvent<POI>();
        public UnityEvent<POI> activePOIChangedEvent = new UnityEvent<POI>();
        public UnityEvent transitionDoneEvent = new UnityEvent();

        /// <summary>
        /// Carries a status text and an optional float. The calls below pass null while a request
        /// runs and 5 once it has finished or failed.
        /// </summary>
        public UnityEvent<string, float?> dbFeedbackEvent = new UnityEvent<string, float?>();
        public UnityEvent<bool> blockEditingEvent = new UnityEvent<bool>();

        /// <summary>
        /// The singleton must be assigned before base.Awake runs. The passthrough mapping is built
        /// here, so any later lookup finds all three keys.
        /// </summary>
        protected override void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }

            base.Awake();

            // -1 keeps the user's local passthrough setting, 0 forces it off and 1 forces it on.
            // ApplyPassthrough uses the same numbers.
            poiPassthroughModeValueDict.Add(POIPassthroughMode.KEEP_AS_IS, -1);
            poiPassthroughModeValueDict.Add(POIPassthroughMode.OFF, 0);
            poiPassthroughModeValueDict.Add(POIPassthroughMode.ON, 1);
        }

        private NetworkProperty<int> activePOIID;
        private NetworkProperty<double> poiUpdateTimestamp;

        /// <summary>
        /// Uses the camera controller from the extensions manager when none is assigned. Then it
        /// registers the networked properties and loads saved user preferences, which override the
        /// serialized defaults.
        /// </summary>
        protected override void Start()
        {
            if (cameraController == null)
            {
                cameraController = CameraExtensions.CameraExtensionsManager.instance.GetMovementController();
            }

            // Re-raises the camera manager's transition-done event, so listeners here are also
            // told when a camera path animation ends.
            CameraExtensions.CameraExtensionsManager.instance.transitionDoneEvent.AddListener(() =>
            {
                transitionDoneEvent.Invoke();
            });

            ApplicationManager.instance.RegisterActivePOIChangedEvent(activePOIChangedEvent);

            // ApplyActivePOIID is the handler for the networked active POI ID, with -1 meaning
            // none. ApplyPOIUpdateTimestamp is the handler for the reload timestamp. Both are
            // added before base.Start runs.
            AddProperty("activePOIID", activePOIID = new NetworkProperty<int>(ApplyActivePOIID, -1));
            AddProperty("lastDBUpdateTimestamp", poiUpdateTimestamp = new NetworkProperty<double>(ApplyPOIUpdateTimestamp));


            // Stored preferences are ints, and only 1 counts as true.
            if (PlayerPrefs.HasKey("POITransitionOnlyLocal"))
            {
                this.localOnlyPOI = PlayerPrefs.GetInt("POITransitionOnlyLocal") == 1;
            }

            // On these three device types, animation is always disabled and any saved
            // AnimatePOITransition preference is ignored.
            if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_2D ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_SPHERICAL ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_CYLINDRICAL)
            {
                this.animateTransition = false;
            }
            else
            {
                if (PlayerPrefs.HasKey("AnimatePOITransition"))
                {
                    this.animateTransition = PlayerPrefs.GetInt("AnimatePOITransition") == 1;
                }
            }

            if (PlayerPrefs.HasKey("POIAudioSupport"))
            {
                this.audioSupportFlag = PlayerPrefs.GetInt("POIAudioSupport") == 1;
            }

            // The navigation and viewing-setup listeners are added after base.Start, once the
            // properties exist.
            base.Start();

            IxsaRa.Navigation.NavigationInitializer.instance.GetNavigationPlatform().navigationResetEvent.AddListener(OnNavigationReset);

            ViewingSetupModule.ViewingSetupManager.instance.GetViewingSetup().registeredInTrackingSpaceFlagChangedEvent.AddListener(OnRegisteredInTrackingSpaceFlagChanged);
        }
        /// <summary>
        /// After a navigation reset, the user returns to the first active POI, or to the world
        /// origin with identity rotation and unit scale when there are none.
        /// </summary>
        void OnNavigationReset()
        {
            if (activePOIs.Count > 0)
            {
                if (activePOIs.Count > 0)
                {
                    // resync to intial point, but do not animate
                    bool animateTransitionState = this.animateTransition;
                    // Animation is switched off only for this one call and then restored, so the
                    // resync jumps instead of flying along a camera path.
                    this.animateTransition = false;
                    this.ApplyActivePOIID(activePOIs[0].id);
                    this.animateTransition = animateTransitionState;
                }
            }
            else
            {
                // no active POIs set -> apply identity navigation pose to reset back to the startpoint
                IxsaRa.Navigation.NavigationInitializer.instance.GetNavigationPlatform().ApplyNavigationPose(
                    Vector3.zero,
                    Quaternion.identity,
                    Vector3.one,
                    IxsaRa.Navigation.NavigationPlatform.TransitionType.ABSOLUTE,
                    IxsaRa.Navigation.NavigationPlatform.ReferenceMode.WORLD);
            }
        }
        /// <summary>
        /// Once the viewing setup registers in tracking space, the current networked POI is applied
        /// again. ApplyPose then uses WORLD instead of the OBJECT reference used while calibrating.
        /// </summary>
        void OnRegisteredInTrackingSpaceFlagChanged(bool flag)
        {
            if (flag)
            {
                ApplyActivePOIID(activePOIID.Get());
            }
        }

        /// <summary>
        /// Sets the current POI by its title.
        /// </summary>
        /// <param name="title">The title of the POI to set as active.</param>
        /// <returns>True if the POI is successfully set as active, false otherwise.</returns>
        public bool SetActivePOIByTitle(string title)
        {
            // Compares the title against each active POI's poiId, not its numeric id. The first
            // match is sent through SetActivePOIID. It returns false when no active POI matches.
            foreach (POI poi in activePOIs)
            {
                if (poi.poiId == title)
                {
                    SetActivePOIID(poi.id);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Set current POI index 
        /// /// If POIentry for index has no Pose entry - no position change
        /// </summary>
        public void SetActivePOIID(int poiID)
        {
            // Local-only mode bypasses the network and ownership and applies the POI straight away
            // on this client.
            if (localOnlyPOI)
            {
                this.ApplyActivePOIID(poiID);
                return;
            }

            // Only the owner may write the networked property. If ownership cannot be taken, the
            // request is dropped.
            if (!TakeOwnership())
            {
                return;
            }

            // Setting the property runs ApplyActivePOIID, its registered handler.
            activePOIID.Set(poiID);
        }

        /// <summary>
        /// Resolves a numeric POI id against activePOIs and applies it. An id of -1, or one not in
        /// the list, clears activePOI and raises the change event with null.
        /// </summary>
        private void ApplyActivePOIID(int newPOIID)
        {
            // If the POI list is not loaded yet, the id is stored. ReceiveAvailableScenePOIs
            // applies it later and resets pendingPOIID to -1.
            if (!poiDataAvailableFlag)
            {
                pendingPOIID = newPOIID;
                return;
            }

            POI poiAtIndex = null;

            // valid poi-id set ?
            if (newPOIID != -1)
            {
                // An empty list only logs a warning. The loop then finds nothing, and the POI is
                // cleared below.
                if (activePOIs.Count == 0)
                {
                    Debug.LogWarning("No available POIs to set newPOIID: " + newPOIID);
                }

                foreach (var poi in activePOIs)
                {
                    if (poi.id == newPOIID)
                    {
                        poiAtIndex = poi;
                        break;
                    }
                }
            }

            Debug.Log("ApplyActivePOIID: " + newPOIID + " | " + poiAtIndex);

            // Any running camera path animation is reset before the next POI or the cleared state
            // is applied.
            StopTransitionAnimation();

            // ApplyPOI may return without doing anything, for an ignored role or a POI with no
            // matching pose. In that case activePOI and the event stay unchanged.
            if (poiAtIndex != null)
            {
                ApplyPOI(poiAtIndex);    
            }
            else
            {
                // if activePOIs == 0 or there is no POI with set index 
                activePOI = null;
                activePOIChangedEvent.Invoke(activePOI);
            }
        }

        public int GetActivePOIID()
        {
            return activePOIID.Get();
        }

        public POI GetActivePOI()
        {
            // local activePoint
            return this.activePOI;
        }


        /// <summary>
        /// Publishes a new reload timestamp so clients fetch the POI list again. It defaults to the
        /// current network time when no non-negative time is given.
        /// </summary>
        public void SetPOIUpdateTimestamp(double time = -1)
        {
            if (!TakeOwnership())
            {
                return;
            }

            if (deferDataUpdates)
            {
                return;
            }

            // Any negative argument, including the default -1, is replaced by the connection's
            // current time.
            if (time < 0)
            {
                time = NetworkManager.instance.networkConnection.GetTime();
            }

            poiUpdateTimestamp.Set(time);
        }


        /// <summary>
        /// Handler for the networked timestamp. The time value itself is ignored, and a change
        /// triggers a full reload. Nothing happens before the first list has arrived or while
        /// updates are deferred.
        /// </summary>
        private async void ApplyPOIUpdateTimestamp(double time)
        {
            if (!poiDataAvailableFlag)
            {
                return;
            }

            if (deferDataUpdates)
            {
                return;
            }

            await RequestScenePOIsFromDB();
        }

        public void SetSelectedPOI(POI poi)
        {
            selectedPOI = poi;
            selectedPOIChangedEvent.Invoke(selectedPOI);
        }

        /// <summary>
        /// Finds the first active POI whose poiId equals the given title, then looks up its
        /// position in a copy of the list. A position of -1 returns null.
        /// </summary>
        public POI GetPOIByPOIId(string title)
        {
            int poiIdx = System.Array.IndexOf(activePOIs.ToArray(), activePOIs.Where(x => x.poiId == title).FirstOrDefault());

            if (poiIdx == -1)
            {
                return null;
            }

            return activePOIs[poiIdx];
        }

        public void SetActivePOIByIndex(int index)
        {
            // Indices outside 0 to Count-1 are ignored without any message.
            if (index >= activePOIs.Count || index < 0)
            {
                return;
            }

            SetActivePOIID(activePOIs[index].id);
        }

        /// <summary>
        /// Applies a POI for the local user's role. With animation on, it first tries a camera path
        /// transition from the current POI. Otherwise, or if that fails, it moves the navigation
        /// platform. In both cases activePose and activePOI are updated, and the POI parameters are
        /// applied before activePOIChangedEvent fires.
        /// </summary>
        private void ApplyPOI(POI poi)
        {
            string userRole = UserManager.instance.GetLocalUser().GetUserRole();

            // Users with the ignore role neither move nor get activePOI updated.
            if (userRole == ignorePOIRole)
            {
                // do not react to a POI change
                return;
            }

            // A null pose means the POI has no entry for this role or any fallback role, so
            // nothing is applied.
            POIPose poiPose = GetPOIPose(poi, userRole);
            if (poiPose != null)
            {
                Debug.Log(string.Format("Start Apply POI <{0}> Pose for role <{1}>: {2}", poi.poiId, poiPose.role, poiPose.position));

                // TryApplyTransition returns false when there is no current POI, no matching
                // transition or no camera path URL. The plain pose change below then runs instead.
                if (this.animateTransition)
                {
                    // try animation, fallback to simple pose setting
                    if (!TryApplyTransition(poi, userRole, () =>
                    {
                        // This callback runs once the user has been moved to the start of the
                        // camera path and the animation has begun. The transition-done event comes
                        // later, forwarded from the camera manager.
                        activePose = poiPose;
                        activePOI = poi;

                        ApplyPOIParameter(activePOI, poiPose);

                        activePOIChangedEvent.Invoke(activePOI);
                    }))
                    {
                        // The three callbacks run in order: state update, then parameters and the
                        // change event, then transitionDoneEvent. ApplyPose runs all three at once
                        // when no movement is needed.
                        ApplyPose(poiPose, () =>
                        {
                            activePose = poiPose;
                            activePOI = poi;
                        }, () =>
                        {
                            ApplyPOIParameter(activePOI, poiPose);

                            activePOIChangedEvent.Invoke(activePOI);
                        }, () =>
                        {
                            transitionDoneEvent.Invoke();
                        });
                    }
                }
                else
                {
                    ApplyPose(poiPose, () =>
                    {
                        activePose = poiPose;
                        activePOI = poi;
                    }, () =>
                    {
                        ApplyPOIParameter(activePOI, poiPose);

                        activePOIChangedEvent.Invoke(activePOI);
                    }, () =>
                    {
                        transitionDoneEvent.Invoke();
                    });
                }
            }
        }

        /// <summary>
        /// These setters save the value to PlayerPrefs as 1 or 0, and Start reads it back on the
        /// next launch.
        /// </summary>
        public void SetLocalOnlyPOI(bool local)
        {
            this.localOnlyPOI = local;
            PlayerPrefs.SetInt("POITransitionOnlyLocal", this.localOnlyPOI ? 1 : 0);
        }

        public bool GetLocalOnlyPOI()
        {
            return this.localOnlyPOI;
        }

        public void SetAnimateTransition(bool animate)
        {
            this.animateTransition = animate;
            PlayerPrefs.SetInt("AnimatePOITransition", this.animateTransition ? 1 : 0);
        }

        public bool GetAnimateTransition()
        {
            return this.animateTransition;
        }

        public void SetAudioSupportFlag(bool flag)
        {
            audioSupportFlag = flag;

            // Disabling audio also stops any clip that is playing at once.
            if (!audioSupportFlag)
            {
                AudioContentManager.instance.StopAudioClip();
            }

            PlayerPrefs.SetInt("POIAudioSupport", audioSupportFlag ? 1 : 0);
        }

        public bool GetAudioSupportFlag()
        {
            return audioSupportFlag;
        }


        /// <summary>
        /// Gets the pose for the given role, the default HMD role's pose as fallback on these device types, or the default role's pose if no entry exists
        /// </summary>
        public POIPose GetPOIPose(POI poi, string role)
        {
            // One pass collects three candidates: the exact role, the default HMD role and the
            // default role. If several poses share a role, the last one wins. A pose matching the
            // local role is never also taken as a fallback.
            POIPose poseRole = null;
            POIPose poseHMDFallback = null;
            POIPose poseFallback = null;

            foreach (POIPose pose in poi.poses)
            {
                if (pose.role == role)
                {
                    poseRole = pose;
                }
                else if (pose.role == UserManager.instance.GetDefaultHMDRole())
                {
                    poseHMDFallback = pose;
                }
                else if (pose.role == UserManager.instance.GetDefaultRole())
                {
                    poseFallback = pose;
                }
            }

            // For example, with poses for roles A and the default role, a user with role A gets
            // A's pose. A user with role B gets the default-role pose.
            if (poseRole != null)
            {
                return poseRole;
            }

            // no pose for specific role set
            // try to get the HMD pose as first fallback
            if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_2D ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_SPHERICAL ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_CYLINDRICAL)
            {
                // The default HMD role pose is considered only on these three device types, and
                // there it takes precedence over the default role.
                if (poseHMDFallback != null)
                {
                    return poseHMDFallback;
                }
            }

            if (poseFallback != null)
            {
                return poseFallback;
            }

            // A null result makes ApplyPOI skip the POI.
            return null;
        }

        /// <summary>
        /// Applies a POI's non-pose settings: audio, camera background, passthrough and subgroup
        /// visibility.
        /// </summary>
        private void ApplyPOIParameter(POI poi, POIPose poiPose)
        {
            if (GetAudioSupportFlag())
            {
                // The current clip is stopped with 1.0 as its argument, and the POI's audio URL is
                // played in its completion callback.
                AudioContentManager.instance.StopAudioClip(1.0f, () =>
                {
                    AudioContentManager.instance.PlayAudioClipFromURL(poi.audioUrl);
                });
            }

            // clearFlag 0 sets a skybox, but only when an image path is given. 1 sets a solid
            // background colour. Other values change nothing. A missing description or -1 restores
            // the database's background settings instead.
            if (poi.cameraBackgroundDescription != null && poi.cameraBackgroundDescription.clearFlag != -1)
            {
                if (poi.cameraBackgroundDescription.clearFlag == 0)
                {
                    // skybox
                    if (!string.IsNullOrWhiteSpace(poi.cameraBackgroundDescription.skymapImagePath))
                    {
                        LightingAndVisualizationManager.instance?.SetSkymap(poi.cameraBackgroundDescription.skymapImagePath, poi.cameraBackgroundDescription.yawAngle);
                    }
                }
                else if (poi.cameraBackgroundDescription.clearFlag == 1)
                {
                    // solid color
                    LightingAndVisualizationManager.instance?.SetCameraClearFlags(CameraClearFlags.Color);
                    LightingAndVisualizationManager.instance?.SetBackgroundColor(poi.cameraBackgroundDescription.backgroundColor);
                }
            }
            else
            {
                LightingAndVisualizationManager.instance?.ApplyCameraBackgroundModeSettingsFromDB();
            }

            // Passthrough is applied on every POI change, and -1 restores the user's local mode.
            this.ApplyPassthrough(poi.passthrough);

            // POIPose can override the POI settings for visibility
            if (poiPose.overrideBlackWhitelists)
            {
                this.ApplyVisibilitySettings(poiPose.whitelist, poiPose.blacklist);
            }
            else
            {
                this.ApplyVisibilitySettings(poi.whitelist, poi.blacklist);
            }
        }

        /// <summary>
        /// Gives every subgroup a visibility. For example, with subgroups X, Y and Z, forceOn [Y]
        /// and forceOff [Z], X is set to Default, Y to ForceOn and Z to ForceOff. Null lists are
        /// treated as empty.
        /// </summary>
        private void ApplyVisibilitySettings(List<string> forceOnList, List<string> forceOffList)
        {
            if (forceOnList == null)
            {
                forceOnList = new List<string>();
            }

            if (forceOffList == null)
            {
                forceOffList = new List<string>();
            }

            // Only subgroups in neither list go back to Default, so previous force states are
            // cleared.
            List<string> defaultList = new List<string>();

            // setup default subgroups
            foreach (var so in SubgroupManager.instance.GetSubgroupObjectList())
            {
                if (!forceOnList.Contains(so.subgroupName))
                {
                    if (!forceOffList.Contains(so.subgroupName))
                    {
                        defaultList.Add(so.subgroupName);
                    }
                }
            }
            // The order matters. Default comes first, then ForceOn, then ForceOff. A name in both
            // lists ends up ForceOff because that call is made last.
            SetSubgroupVisibilityState(defaultList, IObjectVisualizationManager.Visibility.Default);

            // set white and blacklist subgroup entries
            SetSubgroupVisibilityState(forceOnList, IObjectVisualizationManager.Visibility.ForceOn);
            SetSubgroupVisibilityState(forceOffList, IObjectVisualizationManager.Visibility.ForceOff);
        }

        /// <summary>
        /// Sets each listed name to the given visibility state, one call per entry.
        /// </summary>
        private void SetSubgroupVisibilityState(List<string> list, IObjectVisualizationManager.Visibility visibility)
        {
            if (list == null)
            {
                return;
            }

            foreach (string entry in list)
            {
                SubgroupManager.instance.SetSubgroupVisibility(entry, visibility);
            }
        }

        /// <summary>
        /// Transitions are looked up on the POI being left, so the first POI applied after loading
        /// never animates.
        /// </summary>
        private bool TryApplyTransition(POI poi, string userRole, Action callback)
        {
            if (activePOI == null)
            {
                return false;
            }

            foreach (POITransition transition in activePOI.transitions)
            {
                // A transition matches only if its target poiId and its role both equal the
                // request and it has a non-blank camera path URL. The first match is used.
                if (transition.toPoiId == poi.poiId && transition.role == userRole && !string.IsNullOrWhiteSpace(transition.cameraPathUrl))
                {
                    return LoadCameraPath(transition, callback);
                }
            }

            return false;
        }

        /// <summary>
        /// Camera paths are cached by URL in the extensions manager. A cached path is applied
        /// immediately, and an uncached one is fetched first.
        /// </summary>
        private bool LoadCameraPath(POITransition transition, Action callback)
        {
            if (!CameraExtensions.CameraExtensionsManager.instance.GetCameraPathsDict().ContainsKey(transition.cameraPathUrl))
            {
                return RequestCameraPath(transition, () =>
                {
                    ApplyTransitionCameraPath(transition, callback);
                });
            }

            ApplyTransitionCameraPath(transition, callback);
            return true;
        }

        /// <summary>
        /// Fetches the camera path from the scene's database path and caches it before running the
        /// callback. It returns true as soon as the request is issued.
        /// </summary>
        private bool RequestCameraPath(POITransition transition, Action callback)
        {
            string sceneId = SceneManager.instance.GetActiveSceneID();
            string uri = "/scenes/" + sceneId + "/" + transition.cameraPathUrl;

            this.database.AccessGet<CameraPath>(uri, (CameraPath path, string error) =>
            {
                // On error, only a log entry is written and the callback is not run.
                if (error != null)
                {
                    Debug.LogError("GetCameraPath failed: " + error);
                    return;
                }

                CameraExtensions.CameraExtensionsManager.instance.AddCameraPath(transition.cameraPathUrl, path);
                callback();
            });

            return true;
        }

        /// <summary>
        /// Moves the local user's platform to a target pose. It compares that pose with either the
        /// platform pose or, when relativeToCamera is true, the camera's transform.
        /// </summary>
        private void PortUserToPose(Vector3 targetPos, Quaternion targetRot, Vector3 targetScale, Action callback = null, bool relativeToCamera = false)
        {
            Vector3 userPosition = Vector3.zero;
            Quaternion userRotation = Quaternion.identity;
            Vector3 userScale = Vector3.zero;
            var transitionType = Navigation.NavigationPlatform.TransitionType.INSTANT;

            // The camera transform is used when the target comes from a camera path keyframe,
            // which describes a camera pose. userScale is not read in this branch.
            if (relativeToCamera)
            {
                var camTransform = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO().transform;
                userPosition = camTransform.position;
                userRotation = camTransform.rotation;
            }
            else
            {
                UserManager.instance.GetLocalUser().GetNavigationPlatform().GetNavigationPose(
                    ref userPosition,
                    ref userRotation,
                    ref userScale,
                    Navigation.NavigationPlatform.ReferenceMode.WORLD);
            }

            // These are the same thresholds as in ApplyPose: 0.01 in distance and 0.1 degrees in
            // angle.
            float positionTresholdForce = 0.01f;
            float rotationTresholdForce = 0.1f;

            // Within both thresholds the move is INSTANT. Otherwise an ABSOLUTE transition is
            // used.
            if (Vector3.Distance(userPosition, targetPos) > positionTresholdForce
                || Quaternion.Angle(userRotation, targetRot) > rotationTresholdForce)
            {
                transitionType = Navigation.NavigationPlatform.TransitionType.ABSOLUTE;
            }

            // user camera (local only)
            UserManager.instance.GetLocalUser().GetNavigationPlatform().ApplyNavigationPose(
                targetPos,
                targetRot,
                targetScale,
                transitionType,
                Navigation.NavigationPlatform.ReferenceMode.WORLD,
                null,
                null,
                callback,
                0.3f,
                0.1f);
        }

        /// <summary>
        /// Ports the user to activePose, using its single scale value on all three axes.
        /// </summary>
        private void PortUserToActivePose(Action callback = null)
        {
            this.PortUserToPose(activePose.position, Quaternion.Euler(activePose.rotation), new Vector3(activePose.scale, activePose.scale, activePose.scale), callback);
        }

        /// <summary>
        /// Moves the user to keyframe 0 of the controller's current path at unit scale.
        /// SetCameraPath must therefore be called before this.
        /// </summary>
        private void PortUserToAnimationPathStart(Action callback = null)
        {
            Vector3 keyframePosition = Vector3.zero;
            Quaternion keyframeRotation = Quaternion.identity;
            Vector3 keyframeScale = Vector3.one;

            this.cameraController.GetTransformAtKeyframe(0, ref keyframePosition, ref keyframeRotation);

            this.PortUserToPose(keyframePosition, keyframeRotation, keyframeScale, callback, true);
        }

        /// <summary>
        /// Sets the path and duration, moves the user to the path start, and then starts the
        /// animation. When the animation ends, the user is moved to activePose.
        /// </summary>
        private void ApplyTransitionCameraPath(POITransition transition, Action callback = null)
        {
            CameraExtensionsManager.instance.SetCameraPath(transition.cameraPathUrl);
            CameraExtensionsManager.instance.SetTime(transition.time);

            // port user to start position of camera animation path, afterwards start animtation and port the user to the target POI position at the end
            this.PortUserToAnimationPathStart(() =>
            {
                // start animation, using control settings from the active POI
                CameraExtensionsManager.instance.StartCameraController(() =>
                {
                    // camera animation finished, port user to POI position
                    this.PortUserToActivePose();
                });

                // The caller's callback runs right after the animation is started, not after it
                // ends. It is the one that records the new activePose.
                if (callback != null)
                {
                    callback();
                }
            });
        }

        /// <summary>
        /// Moves the navigation platform to a POI pose. Each of the three optional callbacks either
        /// reaches ApplyNavigationPose or, when no move is needed, runs immediately in order.
        /// </summary>
        private void ApplyPose(POIPose newPose, Action transitionProcessStartedCallback = null, Action transitionExecutedCallback = null, Action transitionProcessFinishedCallback = null)
        {
            // WORLD is the default reference. Only the three device types listed below switch to
            // OBJECT, and only while not registered in tracking space.
            Navigation.NavigationPlatform.ReferenceMode referenceMode = Navigation.NavigationPlatform.ReferenceMode.WORLD;

            // HMD handling
            // only HMDs are able to do changes in relation to scene space and current pose
            if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_2D ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_SPHERICAL ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_CYLINDRICAL)
            {
                // if user is still calibrating, use object space as reference instead of scene space
                if (!ViewingSetupModule.ViewingSetupManager.instance.GetViewingSetup().GetRegisteredInTrackingSpaceFlag())
                {
                    referenceMode = Navigation.NavigationPlatform.ReferenceMode.OBJECT;
                }
            }

            float positionTresholdForce = 0.01f;
            float rotationTresholdForce = 0.1f;

            Vector3 currentPlatformPosition = Vector3.zero;
            Quaternion currentPlatformRotation = Quaternion.identity;
            Vector3 currentPlatformScale = Vector3.zero;

            // The current pose is always read in WORLD mode for the threshold check, even when the
            // move uses OBJECT.
            UserManager.instance.GetLocalUser().GetNavigationPlatform().GetNavigationPose(
                ref currentPlatformPosition,
                ref currentPlatformRotation,
                ref currentPlatformScale,
                Navigation.NavigationPlatform.ReferenceMode.WORLD);

            // only apply navigation platform pose change if:
            // - scene was just loaded, no transition
            // - or user moved away more than 1cm or rotated more than 0.1 degree from the current POI pose
            if (sceneJustLoaded ||
                Vector3.Distance(currentPlatformPosition, newPose.position) > positionTresholdForce
                || Quaternion.Angle(currentPlatformRotation, Quaternion.Euler(newPose.rotation)) > rotationTresholdForce)
            {
                NavigationInitializer.instance.GetNavigationPlatform().ApplyNavigationPose(
                    newPose.position,
                    Quaternion.Euler(newPose.rotation),
                    new Vector3(newPose.scale, newPose.scale, newPose.scale),
                    sceneJustLoaded ? Navigation.NavigationPlatform.TransitionType.INSTANT : Navigation.NavigationPlatform.TransitionType.ABSOLUTE,
                    referenceMode,
                    transitionProcessStartedCallback,
                    transitionExecutedCallback,
                    transitionProcessFinishedCallback,
                    0.2f,
                    0.8f);

                // The instant-jump override applies to one move only.
                sceneJustLoaded = false;
            }
            else
            {
                // No move is needed, so the callbacks are run directly and listeners still see the
                // full sequence.
                if (transitionProcessStartedCallback != null)
                {
                    transitionProcessStartedCallback();
                }

                if (transitionExecutedCallback != null)
                {
                    transitionExecutedCallback();
                }

                if (transitionProcessFinishedCallback != null)
                {
                    transitionProcessFinishedCallback();
                }
            }
        }

        /// <summary>
        /// Uses the values from poiPassthroughModeValueDict: 0 turns passthrough off and 1 turns it
        /// on, each with true as the second argument.
        /// </summary>
        private void ApplyPassthrough(int passthrough)
        {
            if (passthrough == 0)
            {
                LightingAndVisualizationManager.instance.EnablePassthroughMode(false, true);
            }
            else if (passthrough == 1)
            {
                LightingAndVisualizationManager.instance.EnablePassthroughMode(true, true);
            }
            else
            {
                // Any other value, such as -1, reapplies the user's local passthrough mode with
                // false as the second argument.
                bool localPassthrough = LightingAndVisualizationManager.instance.GetLocalPassthroughMode();
                LightingAndVisualizationManager.instance.EnablePassthroughMode(localPassthrough, false);
            }
        }

        /// <summary>
        /// Returns all currently active POIs.
        /// </summary>
        public List<POI> GetActivePOIs()
        {
            // Returns the live list, not a copy, so changes made by the caller affect lookups
            // here.
            return this.activePOIs;
        }

        public void StopTransitionAnimation()
        {
            // Called before every POI application so a running camera path does not continue.
            CameraExtensions.CameraExtensionsManager.instance.ResetCameraController();
        }

        /// <summary>
        /// Clears all POI data
        /// </summary>
        public void Clear()
        {
            // Raises selectedPOIChangedEvent and activePOIChangedEvent with null. Resetting the
            // data flag makes later ID changes wait for the next load.
            selectedPOI = null;
            SetSelectedPOI(null);

            activePOI = null;
            activePOIChangedEvent.Invoke(null);


            activePOIs.Clear();
            availablePOIs.Clear();

            this.poiDataAvailableFlag = false;
        }

        /// <summary>
        /// Call if new scene has been loaded
        /// Asynchronosly load all possible POIs for this scene
        /// </summary>
        public async Task Init()
        {
            // The first pose applied after loading is forced and instant, even if the user is
            // already within the thresholds.
            instance.sceneJustLoaded = true;

            await RequestScenePOIsFromDB();
        }

        private async Task RequestScenePOIsFromDB()
        {
            // Fetches the scene's POI list as JSON and passes it to InstantiateFromJson.
            string uri = "/scenes/" + SceneManager.instance.GetActiveSceneID() + "/pois/";
            this.InstantiateFromJson(await this.database.Get(uri));
        }

        public void InstantiateFromJson(string jsonString)
        {
            POIList poiList;

            // A parse failure is logged with the raw JSON. The lists are then emptied and the
            // active POI cleared, so listeners still receive an update.
            try
            {
                poiList = JsonConvert.DeserializeObject<POIList>(jsonString);
            }
            catch (System.Exception e)
            {
                Debug.LogError("Exception trying to parse JSON: " + e?.ToString());
                Debug.LogWarning("Faulty JSON: " + jsonString);


                ClearAvailableScenePOIs();

                return;
            }

            ReceiveAvailableScenePOIs(poiList);
        }

        /// <summary>
        /// Empties both lists and clears the active POI with -1. Because poiDataAvailableFlag is
        /// unchanged, that call is applied at once when data was already loaded.
        /// </summary>
        private void ClearAvailableScenePOIs()
        {
            activePOIs.Clear();
            availablePOIs.Clear();

            ApplyActivePOIID(-1);
            availablePOIsChangedEvent.Invoke(availablePOIs);
        }

        public async Task CreateInitialPOIIfNoneSet()
        {
            // Only the owner creates the initial POI, so clients do not each create one.
            if (!this.IsOwnedByMe())
            {
                return;
            }
            if (availablePOIs.Count == 0)
            {
                Debug.Log("POI List received, but has no entries- create first poi and screenshot");

                // Updates are deferred so the intermediate steps do not make other clients reload.
                // If any step fails, deferDataUpdates is reset before returning.
                deferDataUpdates = true;

                Debug.Log("Centering Navigation on Scene");

                // The scene-center snap runs only when the platform has this extension. The pose
                // saved below is whatever the platform holds afterwards.
                NavigationPlatformPoseSetterExtension ext = NavigationInitializer.instance.GetNavigationPlatform().GetComponent<NavigationPlatformPoseSetterExtension>();

                if (ext != null)
                {
                    await ext.SnapToSceneCenter();
                }

                Debug.Log("Creating First POI ('Start')");
                // automatically create 'Open/Start' POI entry
                POI startPOI = await AddNewPOI("Start");

                // FAIL!
                if (startPOI == null)
                {
                    Debug.Log("Error creating default POI");
                    deferDataUpdates = false;
                    return;
                }

                Debug.Log("Save Pose to Auto-Created POI");
                // AddNewPOI selects the created POI, so this pose save and the screenshot below
                // both target it through selectedPOI.
                if (!await CreateOrUpdatePOIPose())
                {
                    Debug.Log("Error creating default POI pose");
                    deferDataUpdates = false;
                    return;
                }

                Debug.Log("Capture Start-POI Screenshot");
                // The screenshot is captured from the current view, which is the pose just saved.
                if (!await CapturePreviewScreenshot())
                {
                    Debug.Log("Error creating default POI screenshot");
                    deferDataUpdates = false;
                    return;
                }

                // The timestamps set by the steps above were skipped while updates were deferred.
                // This single call makes all clients reload once.
                deferDataUpdates = false;
                this.SetPOIUpdateTimestamp();

                Debug.Log("Initial POI creation finished");
            }
        }

        private void ReceiveAvailableScenePOIs(POIList poiList)
        {
            // Both fields now refer to the same list object, so sorting and clearing one also
            // affects the other.
            availablePOIs = poiList.pois;
            activePOIs = availablePOIs;

            SortAvailablePOIsByOrder();

            // Set only after sorting, so the pending ID below resolves against the final list.
            this.poiDataAvailableFlag = true;

            Debug.Log("ReceiveAvailableScenePOIs: " + pendingPOIID + " | " + IsOwnedByMe() + " | " + SceneManager.instance.IsOwnedByMe());
            // check if we have any POIs to set as currentPOI
            // if yes, pick POI that is supposed to be shown as active  next for all users, visibility update will be triggered afterwards
            // if scene just loaded-> force call
            if (pendingPOIID != -1)
            {
                // A pending ID received before the data arrived takes precedence over picking a
                // default.
                ApplyActivePOIID(pendingPOIID);

                pendingPOIID = -1;
            }
            else if (this.IsOwnedByMe())
            {
                // scene author, set first available POI as active POI
                if (POIEditingMenu.instance != null)
                {
                    // The owner activates the first POI, index 0 after sorting, unless the editing
                    // menu exists and is open.
                    if (!POIEditingMenu.instance.IsEnabled())
                    {
                        SetActivePOIByIndex(0);
                    }
                }
                else
                {
                    SetActivePOIByIndex(0);
                }
            }

            availablePOIsChangedEvent.Invoke(availablePOIs);
        }

        /// <summary>
        /// Replaces the list that ID lookups search, for example with a subset of availablePOIs. It
        /// does not reapply the current POI.
        /// </summary>
        public void SetActivePOIs(List<POI> list)
        {
            activePOIs = list;

            activePOIsChangedEvent.Invoke(activePOIs);
        }

        /// <summary>
        /// Creates a POI in the database and returns a task that completes with the stored result,
        /// or with null on failure. On success the result is added, sorted, selected and focused in
        /// the menu.
        /// </summary>
        public Task<POI> AddNewPOI(string poiId = "New POI")
        {
            POI newPOI = new POI();
            // The new order is the highest existing value plus 10. For example, orders 10, 20 and
            // 30 give 40, and an empty list gives 10. A highest value of 0 also gives 10.
            newPOI.order = this.GetHighestPOIOrderValue() == 0 ? 10 : (this.GetHighestPOIOrderValue() + 10);
            newPOI.poiId = poiId;
            newPOI.dwellTime = -1;
            // New POIs start with passthrough OFF, stored as 0.
            newPOI.passthrough = GetPOIPassthroughModeValue(POIPassthroughMode.OFF);

            string uri = "/scenes/" + SceneManager.instance.GetActiveSceneID() + "/pois/";

            string _command = "<Add POI>";

            dbFeedbackEvent.Invoke(string.Format("DB: {0} processing...", _command), null);
            blockEditingEvent.Invoke(true);

            // The callback-based request is turned into a task. Each branch of the callback
            // completes it exactly once.
            TaskCompletionSource<POI> tcs = new TaskCompletionSource<POI>();

            this.database.AccessPost<POI, POI>(uri, newPOI, (POI result, string error) =>
            {
                if (error != null)
                {
                    Debug.LogError("AddNewPOI - Failed: " + error);

                    dbFeedbackEvent.Invoke(string.Format("DB: {0} failed: {1}", _command, error), 5);
                    blockEditingEvent.Invoke(false);

                    // The task completes with null instead of faulting, so awaiting callers must
                    // check for null.
                    tcs.SetResult(null);

                    return;
                }

                dbFeedbackEvent.Invoke(string.Format("DB: {0} done", _command), 5);
                blockEditingEvent.Invoke(false);

                // The POI returned by the server is added, not the local object, so it carries the
                // server-assigned id.
                this.availablePOIs.Add(result);
                SortAvailablePOIsByOrder();

                availablePOIsChangedEvent.Invoke(availablePOIs);
                this.SetSelectedPOI(result);

                if (POISelectionMenu.instance != null)
                {
                    POISelectionMenu.instance.FocusPOIEntryInList(result);
                }

                SetPOIUpdateTimestamp();

                tcs.SetResult(result);
            });

            return tcs.Task;
        }

        /// <summary>
        /// Deletes the given POI at database
        /// </summary>
        public void DeletePOI(POI poi)
        {
            // The trailing slash is part of the URI for this scene's POI.
            string uri = "/scenes/" + SceneManager.instance.GetActiveSceneID() + "/pois/" + poi.id.ToString() + "/";

            string _command = "<Delete POI>";

            dbFeedbackEvent.Invoke(string.Format("DB: {0} processing...", _command), null);
            blockEditingEvent.Invoke(true);

            this.database.AccessDelete(uri, (string result, string error) =>
            {
                if (error != null)
                {
                    Debug.LogError("DeletePOI - Failed: " + error);

                    dbFeedbackEvent.Invoke(string.Format("DB: {0} failed: {1}", _command, error), 5);
                    blockEditingEvent.Invoke(false);

                    return;
                }

                dbFeedbackEvent.Invoke(string.Format("DB: {0} done", _command), 5);
                blockEditingEvent.Invoke(false);

                // Removes the object by reference, then clears the active POI everywhere and the
                // selection locally.
                this.availablePOIs.Remove(poi);
                availablePOIsChangedEvent.Invoke(availablePOIs);
                this.SetActivePOIID(-1);
                selectedPOI = null;
                activePOI = null;
                selectedPOIChangedEvent.Invoke(null);

                SetPOIUpdateTimestamp();
            });
        }

        /// <summary>
        /// Writes an already changed POI object to the database. Its order may have changed, so the
        /// list is re-sorted before listeners are notified.
        /// </summary>
        public void UpdatePOIParameters(POI poi, Action callback = null)
        {
            string uri = "/scenes/" + SceneManager.instance.GetActiveSceneID() + "/pois/" + poi.id.ToString() + "/";

            string _command = "<Update POI>";

            dbFeedbackEvent.Invoke(string.Format("DB: {0} processing...", _command), null);
            blockEditingEvent.Invoke(true);

            this.database.AccessPut<POI, POI>(uri, poi, (POI result, string error) =>
            {
                if (error != null)
                {
                    Debug.LogError("UpdatePOIParameters - Failed: " + error);

                    dbFeedbackEvent.Invoke(string.Format("DB: {0} failed: {1}", _command, error), 5);
                    blockEditingEvent.Invoke(false);

                    return;
                }

                dbFeedbackEvent.Invoke(string.Format("DB: {0} done", _command), 5);
                blockEditingEvent.Invoke(false);

                SortAvailablePOIsByOrder();
                availablePOIsChangedEvent.Invoke(availablePOIs);


                // The caller's callback runs before the reload timestamp is published.
                if (callback != null)
                {
                    callback();
                }

                SetPOIUpdateTimestamp();
            });
        }

        /// <summary>
        /// Saves the user's current platform pose as the POI pose for their role. It uses the same
        /// reference-mode rule as ApplyPose, so poses saved while calibrating are in OBJECT space.
        /// </summary>
        public Task<bool> CreateOrUpdatePOIPose()
        {
            Navigation.NavigationPlatform.ReferenceMode referenceMode = Navigation.NavigationPlatform.ReferenceMode.WORLD;

            // HMD handling
            // only HMDs are able to do changes in relation to scene space and current pose
            if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_2D ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_SPHERICAL ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetupModule.ViewingSetup.DeviceType.VUPLEX_CYLINDRICAL)
            {
                // if user is still calibrating, use object space as reference instead of scene space
                if (!ViewingSetupModule.ViewingSetupManager.instance.GetViewingSetup().GetRegisteredInTrackingSpaceFlag())
                {
                    referenceMode = Navigation.NavigationPlatform.ReferenceMode.OBJECT;
                }
            }

            // save the current user navigation pose to this POI
            Vector3 currentPlatformPosition = Vector3.zero;
            Quaternion currentPlatformRotation = Quaternion.identity;
            Vector3 currentPlatformScale = Vector3.zero;

            UserManager.instance.GetLocalUser().GetNavigationPlatform().GetNavigationPose(
                ref currentPlatformPosition,
                ref currentPlatformRotation,
                ref currentPlatformScale,
                referenceMode);

            // add POI pose
            POIPose newPoiPose = new POIPose();
            // Only the x component of the platform scale is stored, because pose scale is a single
            // number that is applied uniformly later.
            newPoiPose.position = currentPlatformPosition;
            newPoiPose.rotation = currentPlatformRotation.eulerAngles;
            newPoiPose.scale = currentPlatformScale.x;
            newPoiPose.role = UserManager.instance.GetLocalUser().GetUserRole();

            return CreateOrUpdatePOIPose(newPoiPose);
        }

        public Task<bool> CreateOrUpdatePOIPose(POIPose pose)
        {
            // update POI in db
            string _command;

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // Aborts with false when there is neither a networked active POI nor a selected POI.
            if (this.activePOIID.Get() == -1 && this.selectedPOI == null)
            {
                Debug.Log("Warning: CreateOrUpdatePOIPose - No POI selected. Abort!");

                tcs.SetResult(false);
            }
            else
            {
                // The selected POI's id takes precedence over the active one, but only when its
                // poiId is not blank.
                string poiId = this.activePOIID.Get().ToString();
                if (selectedPOI != null)
                {
                    if (!string.IsNullOrWhiteSpace(selectedPOI.poiId))
                    {
                        poiId = selectedPOI.id.ToString();
                    }
                }

                _command = "<Update POI-Pose>";

                dbFeedbackEvent.Invoke(string.Format("DB: {0} processing...", _command), null);
                blockEditingEvent.Invoke(true);

                // The role is part of the URI, so each role keeps its own pose for a POI.
                string uri = "/scenes/" + SceneManager.instance.GetActiveSceneID().ToString() + "/pois/" + poiId + "/" + pose.role + "/";

                this.database.AccessPost<POIPose, POIPose>(uri, pose, (POIPose result, string error) =>
                {
                    if (error != null)
                    {
                        Debug.LogError("CreateOrUpdatePOIPose - Failed: " + error);

                        dbFeedbackEvent.Invoke(string.Format("DB: {0} failed: {1}", _command, error), 5);
                        blockEditingEvent.Invoke(false);

                        tcs.SetResult(false);

                        return;
                    }

                    dbFeedbackEvent.Invoke(string.Format("DB: {0} done", _command), 5);
                    blockEditingEvent.Invoke(false);

                    SetPOIUpdateTimestamp();

                    tcs.SetResult(true);
                });
            }

            return tcs.Task;
        }

        /// <summary>
        /// Saves a camera path transition from one POI to another for the local role. On success it
        /// replaces the local copy on fromPoi and updates the cached path for the returned URL.
        /// </summary>
        public void CreateOrUpdatePOIAnimation(POI fromPoi, POI toPoi, CameraPath cameraPath)
        {
            string userRole = UserManager.instance.GetLocalUser().GetUserRole();
            // The URI uses numeric ids, while the transition body stores the poiId strings that
            // TryApplyTransition compares.
            string uri = "/scenes/" + SceneManager.instance.GetActiveSceneID().ToString() + "/pois/" + fromPoi.id.ToString() + "/to/" + toPoi.id.ToString() + "/" + userRole + "/";

            POITransition transition = new POITransition();
            transition.fromPoiId = fromPoi.poiId;
            transition.toPoiId = toPoi.poiId;
            transition.time = CameraExtensions.CameraExtensionsManager.instance.GetTime();
            transition.cameraPath = cameraPath;
            transition.role = userRole;

            this.database.AccessPost<POITransition, POITransition>(uri, transition, (POITransition result, string error) =>
            {
                if (error != null)
                {
                    Debug.LogError("CreateOrUpdatePOIAnimation - Failed: " + error);
                    return;
                }

                Debug.Log("CreateOrUpdatePOIAnimation - Success: " + result);

                // remove existing transitions from POI entry
                var foundTransition = GetMatchingPOITransition(fromPoi, toPoi);
                // The local match compares only from and to poiIds, not role.
                if (foundTransition != null)
                {
                    fromPoi.transitions.Remove(foundTransition);
                }

                fromPoi.transitions.Add(result);

                // The cache is keyed by the URL the server returns, which TryApplyTransition later
                // uses.
                CameraExtensions.CameraExtensionsManager.instance.UpdateCameraPath(result.cameraPathUrl, cameraPath);

                this.SetPOIUpdateTimestamp();
            });
        }

        /// <summary>
        /// Uploads a screenshot of the current view as the selected POI's preview image. The result
        /// is false if there is no screenshot tool, no selection or a blank scene id, or if the
        /// upload fails.
        /// </summary>
        public Task<bool> CapturePreviewScreenshot()
        {
            string _command;

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            if (ScreenshotTool.instance == null)
            {
                tcs.SetResult(false);
            }
            else
            {
                if (selectedPOI == null)
                {
                    tcs.SetResult(false);
                }
                else
                {
                    // The capture happens before the scene id check, so it is done even when the
                    // upload is then skipped.
                    byte[] textureBuffer = ScreenshotTool.instance.CaptureScreenshot(this.screenshotWidth, this.screenshotHeight);

                    string sceneId = SceneManager.instance.GetActiveSceneID();
                    string poiId = selectedPOI.id.ToString();

                    if (string.IsNullOrWhiteSpace(sceneId) || string.IsNullOrWhiteSpace(poiId))
                    {
                        tcs.SetResult(false);
                    }
                    else
                    {
                        string uri = "/scenes/" + sceneId + "/pois/" + poiId + "/upload/image/";

                        _command = "<Capture Screenshot>";

                        dbFeedbackEvent.Invoke(string.Format("DB: {0} processing...", _command), null);
                        blockEditingEvent.Invoke(true);

                        database.UploadFile(uri, textureBuffer, (string result, string error) =>
                        {
                            if (error != null)
                            {
                                Debug.LogError("Error uploading screenshot: " + error);

                                dbFeedbackEvent.Invoke(string.Format("DB: {0} failed: {1}", _command, error), 5);
                                blockEditingEvent.Invoke(false);

                                tcs.SetResult(false);

                                return;
                            }

                            dbFeedbackEvent.Invoke(string.Format("DB: {0} done", _command), 5);
                            blockEditingEvent.Invoke(false);

                            SetPOIUpdateTimestamp();

                            tcs.SetResult(true);
                        });
                    }
                }
            }

            return tcs.Task;
        }

        /// <summary>
        /// Sorts ascending by order. List.Sort is unstable, so POIs with equal order values may
        /// swap places.
        /// </summary>
        private void SortAvailablePOIsByOrder()
        {
            availablePOIs.Sort((x, y) => x.order.CompareTo(y.order));
        }

        /// <summary>
        /// Relies on the list being sorted, so the last entry holds the highest order. It returns 0
        /// when the list is empty.
        /// </summary>
        private int GetHighestPOIOrderValue()
        {
            int value = 0;

            if (availablePOIs.Count > 0)
            {
                value = availablePOIs[availablePOIs.Count-1].order;
            }

            return value;
        }

        /// <summary>
        /// Looks up the stored number for a mode, for example OFF gives 0. KeepAsIs resolves to -1
        /// because it shares KEEP_AS_IS's value.
        /// </summary>
        public int GetPOIPassthroughModeValue(POIPassthroughMode pm)
        {
            return this.poiPassthroughModeValueDict[pm];
        }

        /// <summary>
        /// Returns the first transition on fromPOI whose from and to poiIds match, or null when
        /// none does.
        /// </summary>
        private POITransition GetMatchingPOITransition(POI fromPOI, POI toPOI)
        {
            foreach (POITransition transition in fromPOI.transitions)
            {
                if (fromPOI.poiId == transition.fromPoiId && toPOI.poiId == transition.toPoiId)
                {
                    return transition;
                }
            }

            return null;
        }
    }
}
