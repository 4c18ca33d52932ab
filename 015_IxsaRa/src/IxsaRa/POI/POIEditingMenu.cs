/*
 * Connects the POI editing widgets to POIManager so a user can create, reorder, retitle, configure
 * and delete points of interest. Start registers every button and input-field listener once; most
 * handlers change a field on poiManager.selectedPOI and then send it with UpdatePOIParameters, and
 * the others call POIManager actions such as adding, saving a pose, taking a screenshot or
 * deleting. Three POIManager events flow back in: selectedPOIChangedEvent refills the fields,
 * dbFeedbackEvent shows status text that reverts to "DB: ready..." after a timeout coroutine, and
 * blockEditingEvent turns the inputs on or off. POIManager.instance, UserManager's local user and
 * TourManager.instance must exist by the time Start or Enable runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

using IxsaRa.CameraExtensions;
using IxsaRa.Core;
using IxsaRa.UI;

namespace IxsaRa.POI
{
    /// <summary>
    /// Editing menu to add/update/delete POI and store them to the IxsaRa DB
    /// Manipulation: only mp
    /// </summary>
    public class POIEditingMenu : MonoBehaviour
    {
        /// <summary>
        /// reference to POI Manager
        /// </summary>
        private POIManager poiManager;

        #region POI Manipulation
        [SerializeField]
        private Button button_AddPOI;

        [SerializeField]
        private UIInputField inputField_Title;
        [SerializeField]
        private Button button_MoveUp;
        [SerializeField]
        private Button button_MoveDown;
        [SerializeField]
        private UIText text_Order;
        [SerializeField]
        private UIInputField inputField_DwellTime;

        [SerializeField]
        private Button button_PriorRole;
        [SerializeField]
        private UIText text_Role;
        [SerializeField]
        private Button button_NextRole;

        [SerializeField]
        private Button button_SavePose;
        [SerializeField]
        private Button button_Screenshot;

        [SerializeField]
        private Button button_PriorPassthroughMode;
        [SerializeField]
        private UIText text_PassthroughMode;
        [SerializeField]
        private Button button_NextPassthroughMode;

        [SerializeField]
        private Button button_SubgroupVisibility;
        [SerializeField]
        private Toggle toggle_SubgroupVisibility_ApplyDefault;
        [SerializeField]
        private Toggle toggle_SubgroupVisibility_ApplyPerRole;
        [SerializeField]
        private UIText text_Feedback;

        [SerializeField]
        private Button button_OpenDeleteDialog;
        [SerializeField]
        private GameObject deleteDialogPanel;
        [SerializeField]
        private Button button_ConfirmDelete;
        [SerializeField]
        private Button button_AbortDelete;
        #endregion

        /// <summary>
        /// Singleton
        /// </summary>
        public static POIEditingMenu instance { get; private set; }

        /// <summary>
        /// Only the first instance becomes the singleton. Later instances leave it unchanged, and
        /// they are not destroyed.
        /// </summary>
        private void Awake()
        {
            if (instance == null)
                instance = this;
        }

        /// <summary>
        /// POIManager is fetched here rather than in Awake, so it only has to exist by Start. Every
        /// handler is registered once, in this method.
        /// </summary>
        private void Start()
        {
            poiManager = POIManager.instance;
            button_AddPOI.onClick.AddListener(AddPOIButtonOnClickEvent);
            inputField_Title.GetComponentInChildren<TMP_InputField>().onDeselect.AddListener(OnTitleInputFieldDeselectedEvent);
            button_MoveUp.onClick.AddListener(() => IncrementOrder(-1));
            button_MoveDown.onClick.AddListener(() => IncrementOrder(1));
            inputField_DwellTime.GetComponentInChildren<TMP_InputField>().onDeselect.AddListener(OnDwellTimeInputFieldDeselectedEvent);
            button_PriorRole.onClick.AddListener(() => SelectNextRole(-1));
            // Shows the current role before subscribing, so the label is filled before the first
            // role change arrives.
            OnSelectedRoleChanged(UserManager.instance.GetLocalUser().GetUserRole());
            UserManager.instance.GetLocalUser().userRoleChangedEvent.AddListener(OnSelectedRoleChanged);
            button_NextRole.onClick.AddListener(() => SelectNextRole());
            button_SavePose.onClick.AddListener(SavePoseButtonOnClickEvent);
            button_Screenshot.onClick.AddListener(PreviewSreenshotButtonOnClickEvent);
            button_PriorPassthroughMode.onClick.AddListener(() => SelectNextPassthroughMode(-1));
            button_NextPassthroughMode.onClick.AddListener(() => SelectNextPassthroughMode());
            button_SubgroupVisibility.onClick.AddListener(SaveSubgroupVisibility);
            button_OpenDeleteDialog.onClick.AddListener(OpenDeleteDialogButtonOnClickEvent);
            button_ConfirmDelete.onClick.AddListener(ConfirmDeleteButtonOnClickEvent);
            button_AbortDelete.onClick.AddListener(AbortDeleteButtonOnClickEvent);

            poiManager.selectedPOIChangedEvent.AddListener(OnSelectedPOIChangedEvent);
            poiManager.dbFeedbackEvent.AddListener(OnDBFeedbackEvent);
            // The flag is inverted: when POIManager blocks editing with true, the inputs are
            // disabled.
            poiManager.blockEditingEvent.AddListener((bool flag) => EnableInputElements(!flag));

            // The menu starts hidden, but its fields are still filled from whatever POI is
            // selected at startup.
            Enable(false);
            OnSelectedPOIChangedEvent(poiManager.selectedPOI);
        }

        /// <summary>
        /// Enable/disable the POI editing menu
        /// </summary>
        /// <param name="flag">true: enable menu</param>
        public void Enable(bool flag)
        {
            // Enabling switches the tour to "Default" if another tour is active, unlocks the
            // inputs and resets the status text. Disabling only hides the menu.
            this.gameObject.SetActive(flag);
            if (flag)
            {
                if (TourManager.instance.GetActiveTourTitle() != "Default")
                    TourManager.instance.SetActiveTourTitle("Default");

                EnableInputElements(true);
                text_Feedback.SetText("DB: ready...");
            }
        }

        public bool IsEnabled() { return this.gameObject.activeSelf; }

        /// <summary>
        /// enable/disable all menu input elements
        /// </summary>
        /// <param name="flag">enable input elements</param>
        private void EnableInputElements(bool flag)
        {
            // Only these widgets are toggled. The subgroup-visibility button, its toggles and the
            // delete-dialog buttons keep their current state.
            button_AddPOI.interactable = flag;
            inputField_Title.GetComponentInChildren<TMP_InputField>().interactable = flag;
            button_MoveUp.interactable = flag;
            button_MoveDown.interactable = flag;
            inputField_DwellTime.GetComponentInChildren<TMP_InputField>().interactable = flag;
            button_PriorRole.interactable = flag;
            button_NextRole.interactable = flag;
            button_SavePose.interactable = flag;
            button_Screenshot.interactable = flag;
            button_PriorPassthroughMode.interactable = flag;
            button_NextPassthroughMode.interactable = flag;
        }

        /// <summary>
        /// Event invoked if selected poi has been changed
        /// re-initialize the editing menu to the new selected poi parameters
        /// </summary>
        /// <param name="poi"></param>
        private void OnSelectedPOIChangedEvent(POI poi)
        {
            // A null POI shows placeholders. The dwell-time field is switched to Standard content
            // before its "-" is written, and it is set back to IntegerNumber when a POI is shown.
            if (poi == null)
            {
                inputField_Title.SetText("No POI Selected");
                text_Order.SetText("-");
                inputField_DwellTime.GetComponentInChildren<TMP_InputField>().contentType = TMP_InputField.ContentType.Standard;
                inputField_DwellTime.SetText("-");
                text_PassthroughMode.SetText("-");
                return;
            }

            inputField_Title.SetText(poi.poiId);
            text_Order.SetText(poi.order.ToString());
            inputField_DwellTime.GetComponentInChildren<TMP_InputField>().contentType = TMP_InputField.ContentType.IntegerNumber;
            inputField_DwellTime.SetText(poi.dwellTime.ToString());
            // The stored passthrough value is mapped to the enum entry at position passthrough +
            // 1; for example, -1 selects position 0. A value that points past the end of the
            // enum's value list throws.
            SetPassthroughModeText((POIManager.POIPassthroughMode)System.Enum.GetValues(typeof(POIManager.POIPassthroughMode)).GetValue(poi.passthrough + 1));
        }

        #region Add and Select POI

        /// <summary>
        /// event invoked if add poi button has been clicked
        /// add new empty poi
        /// </summary>
        private void AddPOIButtonOnClickEvent()
        {
            // Every new POI starts with the title "New POI". Renaming it is done through the title
            // field.
            poiManager.AddNewPOI("New POI");
        }
        #endregion

        #region POI DB Feedback
        /// <summary>
        /// DB feedback event by POIManager
        /// update POI editing menu text and start timeout for "DB: ready"
        /// </summary>
        /// <param name="text">logged text feedback</param>
        /// <param name="timer">timeout timer for text feedback to "DB: ready"</param>
        private void OnDBFeedbackEvent(string text, float? timer = 5f)
        {
            // A null timer leaves the message in place until the next feedback arrives. Any other
            // value reverts the text to "DB: ready..." after that many seconds.
            text_Feedback.SetText(text);
            if(timer!=null)
                StartFeedbackTimeOutCoroutine((float)timer);
        }

        /// <summary>
        /// arm feedback time out coroutine
        /// set poi editing menu text back to "DB: ready" after "timer" seconds
        /// </summary>
        /// <param name="timer">feedback-timeout = time till set back poi editing text to "DB: ready"</param>
        private void StartFeedbackTimeOutCoroutine(float timer = 10f)
        {
            // Unity cannot start a coroutine on an inactive object, so a hidden menu keeps the
            // message. Enable(true) resets it later.
            if (!this.gameObject.activeSelf)
                return;

            // Cancels the previous timeout, so an earlier, shorter timer cannot overwrite a newer
            // message too soon.
            if (feedbackTimeOutCoroutine != null)
                StopCoroutine(feedbackTimeOutCoroutine);

            feedbackTimeOutCoroutine = FeedbackTimeOutCoroutine(timer);
            StartCoroutine(feedbackTimeOutCoroutine);
        }

        /// <summary>
        /// Holds the running timeout so the next feedback message can stop it.
        /// </summary>
        private IEnumerator feedbackTimeOutCoroutine = null;

        /// <summary>
        /// update POI editing menu text back to "DB: ready" after "timer" seconds
        /// </summary>
        /// <param name="timer">feedback-timeout</param>
        /// <returns></returns>
        private IEnumerator FeedbackTimeOutCoroutine(float timer = 3f)
        {
            yield return new WaitForSeconds(timer);
            text_Feedback.SetText("DB: ready...");
        }
        #endregion

        #region update POI Texts
        /// <summary>
        /// increment poi order by "inc"
        /// </summary>
        /// <param name="inc">order increment</param>
        private void IncrementOrder(int inc = 1)
        {
            // Finds the selected POI's position in the active list by matching poiId, then wraps
            // the step around the list. For example, with 4 POIs, moving index 0 up (inc -1) gives
            // (0 - 1 + 4) % 4 = 3, so the POI trades places with the last one.
            if (poiManager.selectedPOI is POI)
            {
                var currentPOIIndex = System.Array.IndexOf(poiManager.GetActivePOIs().ToArray(), poiManager.GetActivePOIs().Where(x => x.poiId == poiManager.selectedPOI.poiId).FirstOrDefault());
                // cyclic new index
                var newPOIIndex = (currentPOIIndex + inc + poiManager.GetActivePOIs().Count) % poiManager.GetActivePOIs().Count;

                // With a single POI the new index equals the current one, so nothing is changed or
                // saved.
                if (currentPOIIndex != newPOIIndex)
                {
                    var _otherPOI = poiManager.GetActivePOIs()[newPOIIndex];

                    // switch orders
                    var _order = poiManager.selectedPOI.order;
                    // The two POIs swap their order values. Their positions in the list are not
                    // touched here.
                    poiManager.selectedPOI.order = _otherPOI.order;
                    _otherPOI.order = _order;

                    // The second POI is saved only inside the first save's callback, so the two
                    // updates run one after the other. The order label is refreshed once the first
                    // save completes.
                    poiManager.UpdatePOIParameters(poiManager.selectedPOI, () =>
                    {
                        text_Order.SetText(poiManager.selectedPOI.order.ToString());
                        poiManager.UpdatePOIParameters(_otherPOI);
                    });
                }
            }
        }

        /// <summary>
        /// The role label is not set here; it updates through the userRoleChangedEvent listener
        /// registered in Start.
        /// </summary>
        private void SelectNextRole(int inc = 1)
        {
            UserManager.instance.GetLocalUser().SelectNextRole(inc);
        }
        private void OnSelectedRoleChanged(string value)
        {
            text_Role.SetText(value);
        }

        /// <summary>
        /// With no argument, POIManager decides which pose is created or updated.
        /// </summary>
        private void SavePoseButtonOnClickEvent()
        {
            poiManager.CreateOrUpdatePOIPose();
        }

        private void PreviewSreenshotButtonOnClickEvent()
        {
            poiManager.CapturePreviewScreenshot();
        }

        /// <summary>
        /// The passthrough values -1..1 become indices 0..2 and step cyclically. For example, value
        /// 1 (index 2) with inc +1 gives (3 + 2 + 1) % 3 = 0, and index 0 with inc -1 gives 2. The
        /// chosen mode is converted back to a stored value by GetPOIPassthroughModeValue and then
        /// saved.
        /// </summary>
        private void SelectNextPassthroughMode(int inc = 1)
        {
            if (poiManager.selectedPOI == null)
                return;
            var currentPassthroughMode = poiManager.selectedPOI.passthrough + 1;
            var newPassthroughModeIndex = (3 + currentPassthroughMode + inc) % 3;
            var passthroughMode = (POIManager.POIPassthroughMode)System.Enum.GetValues(typeof(POIManager.POIPassthroughMode)).GetValue(newPassthroughModeIndex);
            SetPassthroughModeText(passthroughMode);
            poiManager.selectedPOI.passthrough = poiManager.GetPOIPassthroughModeValue(passthroughMode);
            poiManager.UpdatePOIParameters(poiManager.selectedPOI);
        }
        /// <summary>
        /// An enum value other than these three leaves the label unchanged.
        /// </summary>
        private void SetPassthroughModeText(POIManager.POIPassthroughMode pm)
        {
            if (pm == POIManager.POIPassthroughMode.KeepAsIs)
                text_PassthroughMode.SetText("Keep as is");
            else if (pm == POIManager.POIPassthroughMode.OFF)
                text_PassthroughMode.SetText("Off (VR)");
            else if (pm == POIManager.POIPassthroughMode.ON)
                text_PassthroughMode.SetText("On (Mixed Reality)");
        }

        /// <summary>
        /// Save subgroup force-on and -off visibilities to POI or his pose
        /// </summary>
        private void SaveSubgroupVisibility()
        {
            // Only subgroups forced on or off are collected; Default subgroups go into neither
            // list. toggle_SubgroupVisibility_ApplyPerRole is not read; only the ApplyDefault
            // toggle decides where the lists go.
            if (poiManager.selectedPOI == null)
                return;
            List<string> forceOnList = new();
            List<string> forceOffList = new();
            foreach (var element in SubgroupManager.instance.GetSubgroupObjectList())
            {
                if (element.visibility == IObjectVisualizationManager.Visibility.ForceOff)
                    forceOffList.Add(element.subgroupName);
                else if (element.visibility == IObjectVisualizationManager.Visibility.ForceOn)
                    forceOnList.Add(element.subgroupName);
            }

            // store default blacklist selection in POI
            if (toggle_SubgroupVisibility_ApplyDefault.isOn)
            {
                // The POI's existing whitelist and blacklist are replaced, not merged.
                poiManager.selectedPOI.whitelist = forceOnList;
                poiManager.selectedPOI.blacklist = forceOffList;
                poiManager.UpdatePOIParameters(poiManager.selectedPOI);
            }
            // store poi-pose-blacklist selection in POI pose
            else
            {
                // Targets the pose for the local user's current role. If the POI has no pose for
                // that role, nothing is saved.
                var pose = poiManager.GetPOIPose(poiManager.selectedPOI, UserManager.instance.GetLocalUser().GetUserRole());
                if (pose != null)
                {
                    // Marks the pose so its own lists are used instead of the POI's default lists.
                    pose.overrideBlackWhitelists = true;
                    pose.whitelist = forceOnList;
                    pose.blacklist = forceOffList;
                    poiManager.CreateOrUpdatePOIPose(pose);
                }
            }
        }
        #endregion

        #region Delete POI Actions
        private void OpenDeleteDialogButtonOnClickEvent()
        {
            // The confirmation dialog opens only while a POI is selected.
            if (poiManager.selectedPOI != null)
                EnableDeleteDialog(true);
        }
        private void ConfirmDeleteButtonOnClickEvent()
        {
            poiManager.DeletePOI(poiManager.selectedPOI);
            EnableDeleteDialog(false);
        }
        private void AbortDeleteButtonOnClickEvent()
        {
            EnableDeleteDialog(false);
        }

        /// <summary>
        /// Shows either the dialog panel or the button that opens it, never both.
        /// </summary>
        private void EnableDeleteDialog(bool flag)
        {
            deleteDialogPanel.SetActive(flag);
            button_OpenDeleteDialog.gameObject.SetActive(!flag);
        }
        #endregion

        #region Update POI title and dwell time
        private void OnTitleInputFieldDeselectedEvent(string value)
        {
            // Commits on deselect whenever the text differs from the current poiId, including when
            // it is empty.
            if (poiManager.selectedPOI != null && value != poiManager.selectedPOI.poiId)
            {
                poiManager.selectedPOI.poiId = value;
                poiManager.UpdatePOIParameters(poiManager.selectedPOI);
            }
        }

        private void OnDwellTimeInputFieldDeselectedEvent(string value)
        {
            // Whitespace input, text that float.TryParse rejects under the current culture, and an
            // unchanged value all leave the POI unsaved.
            if (string.IsNullOrWhiteSpace(value))
                return;
            else if (float.TryParse(value, out float newDwellTime) && poiManager.selectedPOI != null && newDwellTime != poiManager.selectedPOI.dwellTime)
            {
                poiManager.selectedPOI.dwellTime = newDwellTime;
                poiManager.UpdatePOIParameters(poiManager.selectedPOI);
            }
        }
        #endregion
    }
}
