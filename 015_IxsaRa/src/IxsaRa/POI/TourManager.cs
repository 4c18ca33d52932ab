/*
 * Runs guided tours over POIs as a networked object. Play state, loop mode, the selected tour
 * title and a shared dwell time are NetworkProperties; the setters take ownership first, and each
 * change takes effect in its Apply callback. Tours sit in a title-keyed dictionary that is rebuilt
 * with a Default entry of all available POIs, followed by tours from the scene's tour database
 * whose POI ids resolve. Selecting a tour sets POIManager's active POIs. While playing, the owner
 * starts a dwell timer after each finished POI transition and then activates the next POI,
 * wrapping around in loop mode or stopping and resetting at the end otherwise.
 */
using TelneMex;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;
using IxsaRa.AudioContent;
using IxsaRa.Database;
using SceneManager = IxsaRa.Core.SceneManager;
using TourList = IxsaRa.Database.ThingList<IxsaRa.POI.Tour>;

namespace IxsaRa.POI
{
    /// <summary>
    /// Database record of a tour. POIs holds POI id strings that GetToursFromDB resolves through
    /// POIManager.
    /// </summary>
    [System.Serializable]
    public class Tour
    {
        public int id;
        public string name;
        public List<string> POIs;
    }

    /// <summary>
    /// A tour's title paired with already resolved POI objects, as stored in tourDict.
    /// </summary>
    public class TourDictEntry
    {
        public string title;
        public List<POI> poiList;

        public TourDictEntry(string title, List<POI> poiList) {
            this.title = title;
            this.poiList = poiList;
        }
    }

    public class TourManager : NetworkObject
    {
        POIManager poiManager = null;
        System.Collections.IEnumerator dwellAndContinueCoroutine = null;
        System.Collections.IEnumerator identifyNavigationActivityAndPauseTourCoroutine = null;
        System.Collections.IEnumerator identifyNavigationInactivityAndContinueTourCoroutine = null;

        /// <summary>
        /// Keyed by tour title. Since AddTourToDict ignores known titles, the first entry added
        /// under a title is kept.
        /// </summary>
        Dictionary<string, TourDictEntry> tourDict = new Dictionary<string, TourDictEntry>();

        ThingDatabase<Tour> tourDB;

        /// <summary>
        ///  Currrent POI Info event is called when the current POI is changed. Forwarding POI-title
        /// </summary>
        public UnityEvent<string> currentPOIInfoEvent = new UnityEvent<string>();

        
        /// <summary>
        ///  Tour Progressen event is called when the POI-Progression in tour is changed. Forwarding String in Format "POI in Tour"
        /// </summary>
        public UnityEvent<string> tourProgressInfoEvent = new UnityEvent<string>();

        /// <summary>
        ///  Tour Selection event is called when the tour is changed. Forwarding String in Format is current tour title
        /// </summary>
        public UnityEvent<string> tourSelectionInfoEvent = new UnityEvent<string>();

        /// <summary>
        ///  Tour Selection event is called when the tour list is changed. Forwarding POIList
        /// </summary>
        public UnityEvent<POIList> availablePOIsChangedEvent = new UnityEvent<POIList>();

        /// <summary>
        ///  play flag event. Forwarding flag
        /// </summary>
        public UnityEvent<bool> playFlagChangedEvent = new UnityEvent<bool>();

        /// <summary>
        ///  dwell time event. Forwarding value
        /// </summary>
        public UnityEvent<float> dwellTimeOverwriteChangedEvent = new UnityEvent<float>();

        /// <summary>
        ///  roundtrip event. Forwarding flag
        /// </summary>
        public UnityEvent<bool> loopStateChangedEvent = new UnityEvent<bool>();


        TelneMex.NetworkProperty<bool> playFlag;
        TelneMex.NetworkProperty<bool> loopState;
        TelneMex.NetworkProperty<string> activeTourTitle;
        TelneMex.NetworkProperty<float> dwellTimeOverwrite;

   
        public static TourManager instance { get; private set; }

        protected override void Awake()
        {
            if (instance == null) instance = this;

            base.Awake();

            // Playing starts off and looping starts on. Each property calls its Apply method when
            // its value is applied.
            AddProperty("playFlag", playFlag = new NetworkProperty<bool>(ApplyPlayFlag, false));
            AddProperty("loopState", loopState = new NetworkProperty<bool>(ApplyLoopState, true));
            AddProperty("activeTourTitle", activeTourTitle = new NetworkProperty<string>(ApplyActiveTourTitle));
            AddProperty("overwriteDwellTime", dwellTimeOverwrite = new NetworkProperty<float>(ApplyOverwriteDwellTime));
            ready.AddListener(OnReadyEvent);
            ownershipChange.AddListener(OnOwnershipChangedEvent);
        }


        // Start is called before the first frame update
        protected override void Start()
        {
            poiManager = POIManager.instance;
            poiManager.availablePOIsChangedEvent.AddListener(OnAvailablePOIsChangedEvent);
            poiManager.transitionDoneEvent.AddListener(OnPOITransitionDoneEvent);
            poiManager.activePOIChangedEvent.AddListener(OnActivePOIChangedEvent);


            base.Start();
        }

        /// <summary>
        /// Drops all tours and the database handle. OnAvailablePOIsChangedEvent calls it before
        /// rebuilding both.
        /// </summary>
        public void Clear() {
            tourDict.Clear();
            tourDB = null;
        }

        public void StartStopTour()
        {
            if (GetPlayFlag())
                StopTour();
            else
                StartTour();
        }


        public void StartTour()
        {
            // Does nothing while already playing or with no active POIs.
            if (poiManager.GetActivePOIs().Count > 0 && GetPlayFlag() == false)
            {
                Debug.Log("Play Tour");
                SetPlayFlag(true);

                // -1 means no active POI: the tour starts at the first POI. Otherwise it moves on
                // from the current POI at once, without waiting out a dwell.
                if (poiManager.GetActivePOIID() == -1)
                {
                    poiManager.SetActivePOIByIndex(0);
                }
                else
                {
                    TriggerNextPOIInTour();
                }
            }
        }

        public void StopTour()
        {
            Debug.Log("Stop Tour");
            SetPlayFlag(false);
        }

        public void StopAndReset()  //Back To first Position
        {
            StopTour();
            // Clearing the active POI makes the next StartTour begin again at index 0.
            poiManager.SetActivePOIID(-1);
        }

        // Play Flag
        public void SetPlayFlag(bool flag)
        {
            // Ownership is taken before writing, as in the other setters in this class.
            TakeOwnership();
            playFlag.Set(flag);
        }

        void ApplyPlayFlag(bool flag)
        {
            // Stopping halts any running transition and the audio clip.
            if (flag == false)
            {
                poiManager.StopTransitionAnimation();
                AudioContentManager.instance.StopAudioClip(1.5f, null);
            }

            // Any pending dwell is cancelled on every change, so a timer from an earlier run
            // cannot advance a newly started tour.
            if (dwellAndContinueCoroutine != null) StopCoroutine(dwellAndContinueCoroutine);

            playFlagChangedEvent.Invoke(flag);
        }

        public bool GetPlayFlag()
        {
            return playFlag.Get();
        }

        //----------------------------------------------

        // Continue Flag
        public void SetLoopState(bool flag)
        {
            TakeOwnership();
            loopState.SetIfChanged(flag);
        }

        void ApplyLoopState(bool flag)
        {
            loopStateChangedEvent.Invoke(flag);
        }

        bool GetLoopState()
        {
            return loopState.Get();
        }


        // Currently Active Navigation Tour State
        public void SetActiveTourTitle(string title)
        {
            TakeOwnership();
            activeTourTitle.Set(title);
        }

        private void ApplyActiveTourTitle(string title)
        {
            // An unknown title is ignored with no event; AddTourToDict applies it again later if
            // that tour arrives.
            if (tourDict.ContainsKey(title))
            {
                var dictEntry = tourDict[title];
                Debug.Log("New tour selected: " + dictEntry.title + " | " + dictEntry.poiList.Count);
                tourSelectionInfoEvent.Invoke(title);

                // Default uses POIManager's current availablePOIs rather than the list stored in
                // its entry.
                if (title == "Default")
                {
                    poiManager.SetActivePOIs(poiManager.availablePOIs);
                }
                else
                {
                    poiManager.SetActivePOIs(dictEntry.poiList);
                }
            }
        }

        public string GetActiveTourTitle()
        {
            return activeTourTitle.Get();
        }



        private void OnActivePOIChangedEvent(POI poi)
        {
            if (poi == null)
            {
                tourProgressInfoEvent.Invoke("...");
            }
            else
            {
                // Progress is 1-based: the third of seven active POIs gives "3/7". A POI missing
                // from the active list gives IndexOf -1 and so "0/7".
                tourProgressInfoEvent.Invoke(string.Format("{0}/{1}", poiManager.GetActivePOIs().IndexOf(poi) + 1, poiManager.GetActivePOIs().Count));
            }
        }

        private int CalcNextPOIIdx(int inc)
        {
            // If the active POI is not in the list, IndexOf gives -1, so a step of 1 lands on
            // index 0.
            int poiIndex = poiManager.GetActivePOIs().IndexOf(poiManager.GetActivePOI());
            poiIndex += inc;
            if (GetLoopState())
            {
                // With five POIs, stepping forward from index 4 wraps to 0, and stepping back from
                // 0 wraps to 4.
                if (poiIndex < 0)
                {
                    poiIndex = poiManager.GetActivePOIs().Count - 1;                    
                }
                else if (poiIndex >= poiManager.GetActivePOIs().Count)
                {
                    poiIndex = 0;
                }
            }
            else
            {
                // Without looping the index stops at the ends: with five POIs, index 4 plus 1
                // stays 4.
                poiIndex = Mathf.Clamp(poiIndex, 0, poiManager.GetActivePOIs().Count - 1);
            }
            return poiIndex;
        }

        

        private void OnPOITransitionDoneEvent()
        {
            // Only the owner schedules the next step, so a single client moves the shared tour
            // along.
            if (IsOwnedByMe() == false)
                return;

            Debug.Log("OnPOITransitionDoneEvent");
            POI poi = poiManager.GetActivePOI();
            if (poi != null)
            {
                // A dwell time of -1 means the POI has none of its own, and the shared value is
                // used.
                if (poi.dwellTime == -1)
                {
                    StartDwellAndContinueCoroutine(GetOverwriteDwellTime());
                }
                else
                {
                    StartDwellAndContinueCoroutine(poi.dwellTime);
                }
            }
        }

        //=================================================================================================

        private void StartDwellAndContinueCoroutine(float dwellTime)
        {
            if (dwellAndContinueCoroutine != null) StopCoroutine(dwellAndContinueCoroutine);

            dwellAndContinueCoroutine = DwellAndContinueCoroutine(dwellTime);
            StartCoroutine(dwellAndContinueCoroutine);
            
        }

        private System.Collections.IEnumerator DwellAndContinueCoroutine(float dwellTime)
        {
            yield return new WaitForSeconds(dwellTime);
            // TriggerNextPOIInTour checks the play flag itself, so a dwell that ends after
            // stopping does nothing.
            TriggerNextPOIInTour();
        }


        //=================================================================================================



        private void TriggerNextPOIInTour()
        {
            if (GetPlayFlag() == false) return;

            // The result is compared with the current index: an equal index means there is no POI
            // to move to.
            int nextPOIIdx = CalcNextPOIIdx(1);

            if (GetLoopState())
            {
                // In loop mode the index equals the current one only with a single POI. Then
                // nothing is activated, no transition finishes, and no further dwell starts.
                if (nextPOIIdx != poiManager.GetActivePOIs().IndexOf(poiManager.GetActivePOI()))
                {
                    poiManager.SetActivePOIByIndex(nextPOIIdx);
                }
            } 
            else
            {
                // Without looping, clamping at the last POI returns the current index, so the tour
                // ends: with three POIs at index 2 it stops and clears the active POI.
                if (nextPOIIdx == poiManager.GetActivePOIs().IndexOf(poiManager.GetActivePOI()))
                {
                    StopAndReset();
                }
                else
                {
                    poiManager.SetActivePOIByIndex(nextPOIIdx);
                }
            }
        }

        //============================[DATABASE]
        //================================================================================================================
        
        private void OnAvailablePOIsChangedEvent(List<POI> poiList)
        {
            Clear();

            // Default is added first, before any database tour.
            AddTourToDict(new TourDictEntry("Default", poiList));
            GetToursFromDB();

            // The owner selects Default, which syncs to the others. Other clients re-apply the
            // title they have received, since their dictionary was just rebuilt.
            if (IsOwnedByMe())
            {
                SetActiveTourTitle("Default");
            }
            else
            {
                ApplyActiveTourTitle(GetActiveTourTitle());
            }
        }

        private void AddTourToDict(TourDictEntry tour)
        {
            // A later tour with a known title, including one named Default, is dropped.
            if (tourDict.ContainsKey(tour.title)) return;

            tourDict.Add(tour.title, tour);

            // Tours can arrive after the title was received. Re-applying on each addition lets a
            // non-owner pick up the selected tour once it exists locally.
            if (IsOwnedByMe() == false)
            {
                ApplyActiveTourTitle(GetActiveTourTitle());
            }
        }

        private void GetToursFromDB()
        {
            //get data base
            tourDB = new ThingDatabase<Tour>(ApplicationManager.instance.database, "/scenes/" + SceneManager.instance.GetActiveSceneDescription().id + "/things/tour/");

            // The list comes back in a callback, so its tours are added after
            // OnAvailablePOIsChangedEvent has already applied Default.
            tourDB.List((TourList list, string error) =>
            {
                if (error != null)
                {
                    Debug.LogError("Tour list failed: " + error);
                    return;
                }

                foreach (var tour in list.list)
                {
                    List<POI> poisInTour = new List<POI>();

                    // Ids that POIManager cannot resolve are skipped, and a tour with no resolved
                    // POI is not added.
                    foreach (string poiId in tour.POIs)
                    {
                        var poi = poiManager.GetPOIByPOIId(poiId);
                        if (poi != null)
                        {
                            poisInTour.Add(poi);
                        }
                    }
                    if (poisInTour.Count > 0)
                    {
                        AddTourToDict(new TourDictEntry(tour.name, poisInTour));
                    }
                }
            });
        }

        //================================================================================ TOUR SELECTION

        public void ToggleTour(int inc)
        {
            if (tourDict.ContainsKey(activeTourTitle.Get()))
            {
                // Finds the current title's position in the dictionary's enumeration order, the
                // same order used by Keys just below.
                int index = System.Array.IndexOf(tourDict.ToArray(), tourDict.Where(x => x.Key == activeTourTitle.Get()).FirstOrDefault());
                index += inc;

                // Wraps both ways: with three tours, stepping back from index 0 gives 2.
                if (index < 0)
                {
                    index = tourDict.Count - 1;
                }
                else if (index >= tourDict.Count)
                {
                    index = 0;
                }

                string tourKey = tourDict.Keys.ToList()[index];
                SetActiveTourTitle(tourKey);
                // Switching tours stops playback and clears the active POI, so the new tour starts
                // from its beginning.
                StopAndReset();
            }
        }
        //=========================================================
        

        public void SetOverwriteDwellTime(float value)
        {
            TakeOwnership();
            // Negative values are raised to 0.
            dwellTimeOverwrite.SetIfChanged(Mathf.Max(value,0));
        }

        private void ApplyOverwriteDwellTime(float value)
        {
            // The event is raised only on non-owners; the owner's own write does not raise it
            // here.
            if (IsOwnedByMe() == false)
            {
                dwellTimeOverwriteChangedEvent.Invoke(value);
            }
        }

        public float GetOverwriteDwellTime()
        {
            return dwellTimeOverwrite.Get();
        }


        private void OnReadyEvent()
        {
            if (IsOwnedByMe())
            {
                // The owner starts with a dwell time of 10 and raises the event itself, because
                // ApplyOverwriteDwellTime does not raise it on the owner.
                dwellTimeOverwrite.Set(10);
                dwellTimeOverwriteChangedEvent.Invoke(10);
            }
        }

        private void OnOwnershipChangedEvent()
        {
        }
    }
}
