/*
 * Binds the camera-path editing panel to the movement controller and CameraExtensionsManager, and
 * fills two POI dropdowns used to store a path as an animation between POIs. Start wires the
 * camera parts only when CameraExtensionsManager.instance exists and otherwise disables the
 * canvas. AddEventListener links controller events to display updates and widgets to manager and
 * controller actions, then pushes in the current values. The dropdowns are refilled whenever the
 * active POI list changes, and the earlier selections are kept by id text. The upload stores the
 * generated path only when both selected ids resolve and at least one keyframe exists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IxsaRa.CameraExtensions;
using IxsaRa.Core;
using IxsaRa.POI;

public class CameraControlUI : MonoBehaviour
{
    /// <summary>
    /// Assigned only when CameraExtensionsManager.instance exists; every listener that uses it is
    /// registered in that same branch.
    /// </summary>
    CameraMovementController camController;
    [SerializeField]
    private Toggle enableUIToggle;
    [SerializeField]
    private Button saveButton;
    [SerializeField]
    private Button resetSpeedButton;
    [SerializeField]
    private Button clearKeyframesButton;
    [SerializeField]
    private Button deleteCurrentFrameButton;
    [SerializeField]
    private Button addFrameButton;
    [SerializeField]
    private TMP_Text speedValue;
    [SerializeField]
    private Toggle loopToggle;
    [SerializeField]
    private TMP_Text currentFrame;
    [SerializeField]
    private TMP_Text counter;
    [SerializeField]
    private Button prevFrameButton;
    [SerializeField]
    private Button nextFrameButton;
    [SerializeField]
    private Canvas canvas;
    [SerializeField]
    private GameObject panel;
    [SerializeField]
    private Button showUIButton;
    [SerializeField]
    private Button hideUIButton;
    [SerializeField]
    private TMP_Dropdown dropdown_FromPOI;
    [SerializeField]
    private TMP_Dropdown dropdown_ToPOI;
    [SerializeField]
    private Button button_UploadToDB;

    void Start()
    {
        // check if caemra controls are active at all
        if (CameraExtensionsManager.instance != null)
        {
            // get the movement controller
            camController = CameraExtensionsManager.instance.GetMovementController();

            // add event for update ui buttons
            AddEventListener();

            // add event to hide gui
            ApplicationManager.instance.guiVisibilityChangedEvent.AddListener(UiVisibleChanged);
            // Applies the current visibility at once, because the event only reports later
            // changes.
            UiVisibleChanged(ApplicationManager.instance.guiVisibilityFlag);
        }
        else
        {
            // simply turn things off
            UiVisibleChanged(false);
        }

        // Runs whether or not camera controls exist. It fills the dropdowns before subscribing, so
        // the first refresh does not wait for a change event.
        OnAvailablePOIsChangedEvent(POIManager.instance.GetActivePOIs());
        POIManager.instance.activePOIsChangedEvent.AddListener(OnAvailablePOIsChangedEvent);

        // The panel always starts collapsed; ShowUI and HideUI swap which of the two toggle
        // buttons is visible.
        HideUI();
    }

    private void AddEventListener()
    {
        camController.camSpeedChanged.AddListener(UpdateSpeedValue);
        camController.pathLoopedChanged.AddListener(UpdateLoopToggle);

        camController.keyframeCountChanged.AddListener(UpdateCounter);
        camController.keyframeReached.AddListener(UpdateCurrentFrame);

        // Setting isOn from UpdateLoopToggle also raises onValueChanged when the value differs, so
        // the controller gets its own loop value passed back.
        loopToggle.onValueChanged.AddListener(camController.LoopSelectedPath);
        resetSpeedButton.onClick.AddListener(CameraExtensionsManager.instance.ResetSpeed);
        saveButton.onClick.AddListener(CameraExtensionsManager.instance.SaveCameraPathToFile);
        clearKeyframesButton.onClick.AddListener(CameraExtensionsManager.instance.DeleteAllKeyframes);
        enableUIToggle.onValueChanged.AddListener(CameraExtensionsManager.instance.SetEditActive);
        prevFrameButton.onClick.AddListener(CameraExtensionsManager.instance.PrevKeyframe);
        nextFrameButton.onClick.AddListener(CameraExtensionsManager.instance.NextKeyframe);
        deleteCurrentFrameButton.onClick.AddListener(camController.DeleteCurrentKeyframe);
        addFrameButton.onClick.AddListener(camController.GenerateKeyframe);

        hideUIButton.onClick.AddListener(HideUI);
        showUIButton.onClick.AddListener(ShowUI);

        // initialize whether the cam control or else is on
        enableUIToggle.isOn = CameraExtensionsManager.instance.GetEditActive();
        // The current edit state is pushed in before the editActiveChanged subscription below, so
        // the widgets match from the first frame.
        UpdateUIActive(CameraExtensionsManager.instance.GetEditActive());


        UpdateLoopToggle(camController.GetSelectedPathLooped());
        UpdateSpeedValue(camController.GetSpeed());
        UpdateCounter(camController.GetKeyframeCount());

        button_UploadToDB.onClick.AddListener(UploadAnimationToDBButtonOnClickEvent);

        CameraExtensionsManager.instance.editActiveChanged.AddListener(UpdateUIActive);
    }

    private void UpdateLoopToggle(bool loop)
    {
        loopToggle.isOn = loop;
    }

    private void UpdateSpeedValue(float speed)
    {
        // Rounds to two decimals, for example 1.23456 becomes RoundToInt(123.456) = 123, then
        // 1.23. ToString then uses the current culture's decimal separator.
        speed = Mathf.RoundToInt(speed * 100) / 100.0f;
        speedValue.text = speed.ToString();
    }

    private void UiVisibleChanged(bool visible)
    {
        canvas.enabled = visible;
    }

    private void UpdateCounter(int c)
    {
        counter.text = c.ToString();
    }

    private void UpdateCurrentFrame(int c)
    {
        // Shows a 0-based keyframe index as 1-based: index 2 shows 3, and -1 shows 0.
        var value = c + 1; // use 1-based counting
        value = Mathf.Max(value, 0); // so we never go below 0
        currentFrame.text = value.ToString();
    }

    /// <summary>
    /// The prev/next, reset-speed and enable toggle controls are left alone here, so they stay
    /// usable while editing is off.
    /// </summary>
    private void UpdateUIActive(bool active)
    {
        saveButton.interactable = active;
        clearKeyframesButton.interactable = active;
        loopToggle.interactable = active;
        addFrameButton.interactable = active;
        deleteCurrentFrameButton.interactable = active;

        dropdown_FromPOI.interactable = active;
        dropdown_ToPOI.interactable = active;
        button_UploadToDB.interactable = active;
    }

    private void ShowUI()
    {
        hideUIButton.gameObject.SetActive(true);
        showUIButton.gameObject.SetActive(false);
        // Only the y of the anchored position changes: 0 in ShowUI, and the panel's own height in
        // HideUI. The x is kept.
        RectTransform rect = panel.GetComponent<RectTransform>();
        Vector2 new_pos = new Vector2(rect.anchoredPosition.x, 0);
        rect.anchoredPosition = new_pos;
    }

    private void HideUI()
    {
        showUIButton.gameObject.SetActive(true);
        hideUIButton.gameObject.SetActive(false);
        RectTransform rect = panel.GetComponent<RectTransform>();
        Vector2 new_pos = new Vector2(rect.anchoredPosition.x, rect.rect.height);
        rect.anchoredPosition = new_pos;
    }

    private void OnAvailablePOIsChangedEvent(List<POI> pois)
    {
        // convert POIs to options for dropdown menu
        List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
        foreach (POI poi in pois)
        {
            // The option text is the POI id, which the upload later passes back to GetPOIByPOIId.
            options.Add(new TMP_Dropdown.OptionData(poi.poiId));
        }

        // The old selection text is captured before ClearOptions, which would otherwise lose it.
        string _fromPOISelection = null;
        if (dropdown_FromPOI.options.Count > 0)
        {
            _fromPOISelection = dropdown_FromPOI.options[dropdown_FromPOI.value].text;
        }

        dropdown_FromPOI.ClearOptions();
        dropdown_FromPOI.AddOptions(options);

        if (_fromPOISelection != null && options.Count > 0)
        {
            // FindIndex gives -1 when the earlier id is no longer active. When the new list is
            // empty, no value is set at all.
            dropdown_FromPOI.value = options.FindIndex(i => i.text.Equals(_fromPOISelection));
        }

        string _toPOISelection = null;
        if (dropdown_ToPOI.options.Count > 0)
        {
            _toPOISelection = dropdown_ToPOI.options[dropdown_ToPOI.value].text;
        }

        dropdown_ToPOI.ClearOptions();
        dropdown_ToPOI.AddOptions(options);

        if (_toPOISelection != null && options.Count > 0)
        {
            dropdown_ToPOI.value = options.FindIndex(i => i.text.Equals(_toPOISelection));
        }
    }

    /**
     *  On Button Click Event
    */
    private void UploadAnimationToDBButtonOnClickEvent()
    {
        // extract poi Ids from dropdowns
        string fromPoiID = dropdown_FromPOI.options[dropdown_FromPOI.value].text;
        // Both ids come from the visible option text, so they are whatever the last POI refresh
        // wrote into the dropdowns.
        string toPoiID = dropdown_ToPOI.options[dropdown_ToPOI.value].text;

        // retrieve from and to POI
        POI fromPOI = POIManager.instance.GetPOIByPOIId(fromPoiID);  // fom POI
        POI toPOI = POIManager.instance.GetPOIByPOIId(toPoiID); // to POI

        //  store animation if from and to uses valid POIs
        //  also a valid animation is required. At least one kf exists.
        if ((fromPOI != null) && (toPOI != null) && (this.camController.GetKeyframeCount() > 0))
        {
            // The path is built from the controller's current keyframes and is stored under the
            // from/to POI pair.
            CameraPath cameraPath = camController.GeneratePath();

            POIManager.instance.CreateOrUpdatePOIAnimation(fromPOI, toPOI, cameraPath);
        }
    }
}
