/*
 * Connects a tracker settings panel to the tracking space registration component on the local
 * user's viewing setup. Awake finds each control by name under this object and subscribes its
 * handler. Start then looks up the registration component and restores the chosen tracker slot
 * from PlayerPrefs. The buttons either recentre the tracking space by the ticked slots or run a
 * tracker-to-tracker calibration through a dialog. Calls to the registration component are skipped
 * while it was not found.
 */
using IxsaRa.Utility;
using UnityEngine;
using UnityEngine.UI;

public class TrackerSettings : MonoBehaviour
{
    TrackersSpaceRegisteration trackersSpaceRegisteration;
    Button button_ResetTrackingSpace;
    Toggle toggle_TrackerSlot0;
    Toggle toggle_TrackerSlot1;
    Button button_TrackerToTrackerCalibration;
    GameObject panel_CalibrationDialog;
    Button button_Calibrate;
    Button button_Cancel;


    private void Awake()
    {
        button_ResetTrackingSpace = Utility.FindRecursive(gameObject, "Button_ResetTrackingSpace").GetComponent<Button>();
        button_ResetTrackingSpace.onClick.AddListener(ResetTrackingSpaceButtonOnClick);
        toggle_TrackerSlot0 = Utility.FindRecursive(gameObject, "Toggle_TrackerSlot0").GetComponent<Toggle>();
        toggle_TrackerSlot0.onValueChanged.AddListener(TrackerSlot0ToggleOnValueChanged);
        toggle_TrackerSlot1 = Utility.FindRecursive(gameObject, "Toggle_TrackerSlot1").GetComponent<Toggle>();
        toggle_TrackerSlot1.onValueChanged.AddListener(TrackerSlot1ToggleOnValueChanged);

        button_TrackerToTrackerCalibration = Utility.FindRecursive(gameObject, "Button_TrackerToTrackerCalibration").GetComponent<Button>();
        button_TrackerToTrackerCalibration.onClick.AddListener(TrackerToTrackerCalibrationButtonOnClick);
        panel_CalibrationDialog = Utility.FindRecursive(gameObject, "Panel_CalibrationDialog");
        // The dialog starts hidden; TrackerToTrackerCalibrationButtonOnClick tests its visibility
        // so that it is not opened twice.
        panel_CalibrationDialog.SetActive(false);
        button_Calibrate = Utility.FindRecursive(gameObject, "Button_Calibrate").GetComponent<Button>();
        button_Calibrate.onClick.AddListener(CalibrateButtonOnClick);
        button_Cancel = Utility.FindRecursive(gameObject, "Button_Cancel").GetComponent<Button>();
        button_Cancel.onClick.AddListener(CancelButtonOnClick);
    }

    private void Start()
    {
        trackersSpaceRegisteration = IxsaRa.Core.UserManager.instance.GetLocalUser().GetViewingSetup().gameObject.GetComponent<TrackersSpaceRegisteration>();
        // Setting isOn here fires the listener subscribed in Awake, which writes the same value
        // back to the key. A stored value other than 0 or 1 leaves both toggles as they are.
        if (PlayerPrefs.HasKey("SelectedTrackerSlot"))
        {
            if (PlayerPrefs.GetInt("SelectedTrackerSlot") == 0)
            {
                toggle_TrackerSlot0.isOn = true;
            }
            else if (PlayerPrefs.GetInt("SelectedTrackerSlot") == 1)
            {
                toggle_TrackerSlot1.isOn = true;
            }
        }
    }

    void ResetTrackingSpaceButtonOnClick()
    {
        Debug.Log("ResetTrackingSpaceButtonOnClick");

        if (trackersSpaceRegisteration == null)
        {
            return;
        }

        // The checks are independent; with both toggles on, the second call restarts the countdown,
        // so the space is recentred by slot 1.
        if (toggle_TrackerSlot0.isOn)
        {
            trackersSpaceRegisteration.TrackingSpaceRecenterByTracker(0);
        }
        if (toggle_TrackerSlot1.isOn)
        {
            trackersSpaceRegisteration.TrackingSpaceRecenterByTracker(1);
        }
    }

    /// <summary>
    /// Only a switch to on stores the slot, so unticking a toggle keeps the last selection saved.
    /// </summary>
    void TrackerSlot0ToggleOnValueChanged(bool value)
    {
        if (value)
        {
            PlayerPrefs.SetInt("SelectedTrackerSlot", 0);
        }
    }

    void TrackerSlot1ToggleOnValueChanged(bool value)
    {
        if (value)
        {
            PlayerPrefs.SetInt("SelectedTrackerSlot", 1);
        }
    }

    void TrackerToTrackerCalibrationButtonOnClick()
    {
        if (!panel_CalibrationDialog.activeSelf)
        {
            // Opening the dialog disables the button that opened it and raises the in-process
            // flag; Calibrate and Cancel both undo these two steps.
            panel_CalibrationDialog.SetActive(true);
            button_TrackerToTrackerCalibration.interactable = false;
            if (trackersSpaceRegisteration != null)
            {
                trackersSpaceRegisteration.SetTrackerToTrackerCalibrationInProcessFlag(true);
            }
        }
    }

    void CalibrateButtonOnClick()
    {
        panel_CalibrationDialog.SetActive(false);
        button_TrackerToTrackerCalibration.interactable = true;
        if (trackersSpaceRegisteration != null)
        {
            trackersSpaceRegisteration.SetTrackerToTrackerCalibrationInProcessFlag(false);
        }

        Debug.Log("CalibrateButtonOnClick");

        // Unlike Cancel, Calibrate goes on to compute the tracker-to-tracker offset matrix once
        // the dialog is closed.
        if (trackersSpaceRegisteration == null)
        {
            return;
        }
        trackersSpaceRegisteration.CalcTrackerToTrackerOffsetMatrix();
    }

    void CancelButtonOnClick()
    {
        panel_CalibrationDialog.SetActive(false);
        button_TrackerToTrackerCalibration.interactable = true;

        if (trackersSpaceRegisteration != null)
        {
            trackersSpaceRegisteration.SetTrackerToTrackerCalibrationInProcessFlag(false);
        }

    }

    /// <summary>
    /// Public entry for recentring by one slot without the toggles; slot 0 is used when none is
    /// given.
    /// </summary>
    public void TrackingSpaceRecenterByTracker(int trackerSlotID = 0)
    {
        if (trackersSpaceRegisteration != null)
        {
            trackersSpaceRegisteration.TrackingSpaceRecenterByTracker(trackerSlotID);
        }
    }
}
