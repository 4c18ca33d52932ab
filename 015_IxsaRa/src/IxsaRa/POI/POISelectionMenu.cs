/*
 * Runs the POI list panel. It fills a POIListView from POIManager's active POIs, keeps the list's
 * selection and focus in step with POIManager, and passes list clicks back as selection or
 * activation. The panel is shown and hidden by sliding it sideways. Its open state is stored in
 * the PlayerPrefs key ShowPOISelectionMenu and restored when the POI list changes or the GUI
 * becomes visible. Toggles write the local-only, animation and audio settings to POIManager, and
 * an edit toggle enables a POIEditingMenu created under the local user's first camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Core;
using IxsaRa.UI;

namespace IxsaRa.POI
{
    public class POISelectionMenu : MonoBehaviour
    {

        // References
        POIManager poiManager;
        POIListView poiListView;
        POIEditingMenu poiEditingMenu;

        // Non static variables
        [SerializeField] private RectTransform poiListUI;
        [SerializeField] private Button openPOIListButton;
        [SerializeField] private Button closePOIListButton;
        [SerializeField] private UIText Instructiontext;
        [SerializeField] private GameObject toggleInstructionButton;
        [SerializeField] private GameObject nextTaskButton;
        [SerializeField] private GameObject prevTaskButton;

        [SerializeField] private Toggle localPOIApplyToggle;
        [SerializeField] private Toggle animateTransitionToggle;
        [SerializeField] private Toggle audioToggle;

        /// <summary>
        /// Public, so other code can change it; Update then copies any change into the toggle and
        /// into POIManager.
        /// </summary>
        [SerializeField] public bool animateTransitionFlag = false;

        [SerializeField] private Toggle toggle_EditMode;

        /// <summary>
        /// Mirrors ApplicationManager's GUI visibility and decides whether the open button comes
        /// back when the panel closes.
        /// </summary>
        bool uiVisible = false;

        GameObject instruction;

        public static POISelectionMenu instance { get; private set; }

        private void Awake()
        {
            // Only the first instance registers; later ones leave the static reference unchanged.
            if (instance == null)
                instance = this;
        }

        // Start is called before the first frame update
        void Start()  //POI menu is created before UserManager
        {
            if (poiManager == null)
            {
                poiManager = POIManager.instance;
            }

            poiListView = GetComponentInChildren<POIListView>();
            poiListView.TakeOwnership();


            // Events
            poiManager.activePOIsChangedEvent.AddListener(OnActivePOIsChangedEvent);
            poiManager.selectedPOIChangedEvent.AddListener(OnSelectedPOIChangedEvent);
            poiManager.activePOIChangedEvent.AddListener(OnActivePOIChangedEvent);

            poiListView.OnEntrySelected.AddListener(OnSelectPOIListEntryEvent);
            poiListView.OnEntryActivated.AddListener(ActivatePOIEntry);

            if (openPOIListButton != null) openPOIListButton.onClick.AddListener(OpenPOIListUI);
            if (closePOIListButton != null) closePOIListButton.onClick.AddListener(()=> { ClosePOIListUI(); });

            // React on UI
            ApplicationManager.instance.guiVisibilityChangedEvent.AddListener(OnGUIVisibilityChangedEvent);
            uiVisible = ApplicationManager.instance.guiVisibilityFlag;

            // Tasks
            toggleInstructionButton.GetComponent<Button>().onClick.AddListener(ToggleInstructionAnnotation);
            nextTaskButton.GetComponent<Button>().onClick.AddListener(NextStep);
            prevTaskButton.GetComponent<Button>().onClick.AddListener(PrevStep);

            // The three task buttons start disabled and non-interactive, and nothing in this class
            // turns them back on.
            toggleInstructionButton.GetComponent<UIButton>().SetItemState(UIButton.ItemState.Disabled);
            nextTaskButton.GetComponent<UIButton>().SetItemState(UIButton.ItemState.Disabled);
            prevTaskButton.GetComponent<UIButton>().SetItemState(UIButton.ItemState.Disabled);

            toggleInstructionButton.GetComponent<UIButton>().SetInteractable(false);
            nextTaskButton.GetComponent<UIButton>().SetInteractable(false);
            prevTaskButton.GetComponent<UIButton>().SetInteractable(false);

            // POI changes views
            localPOIApplyToggle.onValueChanged.AddListener((toggle) => { poiManager.SetLocalOnlyPOI(toggle); });

            localPOIApplyToggle.SetIsOnWithoutNotify(poiManager.GetLocalOnlyPOI());

            //Transitions
            animateTransitionToggle.onValueChanged.AddListener((toggle) => { animateTransitionFlag = toggle; poiManager.SetAnimateTransition(toggle); });
            animateTransitionToggle.SetIsOnWithoutNotify(poiManager.GetAnimateTransition());
            // The flag is matched to the toggle here, so the first Update sees no difference and
            // does not call SetAnimateTransition again.
            animateTransitionFlag = poiManager.GetAnimateTransition();

            audioToggle.onValueChanged.AddListener((toggle) => { poiManager.SetAudioSupportFlag(toggle); });
            audioToggle.SetIsOnWithoutNotify(poiManager.GetAudioSupportFlag());


            //Editing
            GameObject poiEditingMenuGO = Instantiate(Resources.Load("POIEditingMenu", typeof(GameObject)), UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).transform, false) as GameObject;
            poiEditingMenu = poiEditingMenuGO.GetComponent<POIEditingMenu>();
            toggle_EditMode.onValueChanged.AddListener((flag) => { poiEditingMenu.Enable(flag); });
        }

        void Update()
        {
            // Picks up outside writes to animateTransitionFlag each frame and applies them without
            // firing the toggle's listener.
            if (animateTransitionToggle.isOn != animateTransitionFlag)
            {
                animateTransitionToggle.SetIsOnWithoutNotify(animateTransitionFlag);
                poiManager.SetAnimateTransition(animateTransitionFlag);
            }
        }

        public void OnActivePOIsChangedEvent(List<POI> pois)
        {
            if (pois.Count > 0)
            { 
                // The view gets its own copy, so later changes to the passed list do not alter its
                // entries.
                poiListView.SetEntries(new List<POI>(pois.ToArray()));
                poiListView.UpdateAllEntries();

                // A missing key counts as closed, so the panel opens only after 1 has been stored.
                if(PlayerPrefs.HasKey("ShowPOISelectionMenu") && (PlayerPrefs.GetInt("ShowPOISelectionMenu") == 1))
                {
                    OpenPOIListUI();
                }
                else
                {
                    ClosePOIListUI();
                }
            }
            else
            {
                // This close uses the default syncing, so an empty POI list also stores 0 in
                // ShowPOISelectionMenu.
                poiListView.SetEntries(new List<POI>());                
                ClosePOIListUI();
            }

            // The edit toggle is shown only for editable scenes, and a non-editable scene also
            // switches the editing menu off.
            if(SceneManager.instance.GetActiveSceneDescription() != null)
            {
                toggle_EditMode.gameObject.SetActive(SceneManager.instance.GetActiveSceneDescription().editable);
                if (!SceneManager.instance.GetActiveSceneDescription().editable)
                {
                    poiEditingMenu.Enable(false);
                }
            }
        }

        private void OnSelectPOIListEntryEvent(POI poi)
        {
            poiManager.SetSelectedPOI(poi);    
        }

        private void OnSelectedPOIChangedEvent(POI poi)
        {
            SelectPOIEntryInList(poi);     
        }


        // Selection from Database
        public void SelectPOIEntryInList(POI poi)
        {
            // A null POI clears the selection with index -1. A POI that is not among the entries
            // also gives -1 from FindIndex.
            if (poi == null)
            {
                poiListView.SelectEntry(-1);
            }
            else {
                // Entries are matched by id, not by reference, so an equal POI from another list
                // still finds its entry.
                int index = poiListView.GetEntries().FindIndex(x => x.id == poi.id);
                poiListView.SelectEntry(index);
            }
        }

        public void FocusPOIEntryInList(POI poi)
        {
            if (poi == null) return;

            int index = poiListView.GetEntries().FindIndex(x => x.id == poi.id);
            poiListView.FocusEntry(index);
        }

        private void ActivatePOIEntry(POI poi)
        {
            poiManager.SetActivePOIID(poi.id);
        }

        /// <summary>
        /// An activated POI is both selected and focused in the list.
        /// </summary>
        private void OnActivePOIChangedEvent(POI poi)
        {
            SelectPOIEntryInList(poi);
            FocusPOIEntryInList(poi);
        }

        // UI OPEN/CLOSE
        void OpenPOIListUI()
        {
            // x = 0 places the panel at its anchor; closing shifts it by its own width. The y
            // position is kept in both cases.
            poiListUI.anchoredPosition = new Vector2(0, poiListUI.anchoredPosition.y);
            openPOIListButton.gameObject.SetActive(false);

            // The editing menu returns with the panel only while the edit toggle is on.
            if (toggle_EditMode.isOn)
            {
                poiEditingMenu.Enable(true);
            }


            PlayerPrefs.SetInt("ShowPOISelectionMenu", 1);
        }

        /// <summary>
        /// Passing false keeps the stored preference. The GUI-hidden path does this, so the panel
        /// reopens when the GUI comes back.
        /// </summary>
        void ClosePOIListUI(bool syncToPlayerPrefs = true)
        {
            poiListUI.anchoredPosition = new Vector2(poiListUI.rect.width, poiListUI.anchoredPosition.y);
            // While the GUI is hidden the open button stays hidden too.
            openPOIListButton.gameObject.SetActive(uiVisible);

            if (poiEditingMenu != null)
            {
                poiEditingMenu.Enable(false);
            }

            if (syncToPlayerPrefs) PlayerPrefs.SetInt("ShowPOISelectionMenu", 0);
        }

        void OnGUIVisibilityChangedEvent(bool visible)
        {
            uiVisible = visible;
            if (uiVisible)
            {
                // Same preference rule as on a POI list change: the panel reopens only if 1 was
                // stored; otherwise only the open button is shown.
                if (PlayerPrefs.HasKey("ShowPOISelectionMenu") && (PlayerPrefs.GetInt("ShowPOISelectionMenu") == 1))
                {
                    OpenPOIListUI();
                }
                else
                {
                    openPOIListButton.gameObject.SetActive(true);
                }
            }
            else
            {
                ClosePOIListUI(false);

                if (poiEditingMenu != null)
                {
                    poiEditingMenu.Enable(false);
                }
            }
        }

        //Instruction
        void NextStep() { }

        void PrevStep() { }

        public void UpdateTaskText(bool update) { }

        public void ToggleInstructionAnnotation() { }

    }
}
