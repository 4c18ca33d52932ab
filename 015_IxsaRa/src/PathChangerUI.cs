/*
 * Edits the disk cache directory held by DataCacheManager through an input field and three
 * buttons. The field is filled from the manager's stored path on Start, on every OnEnable and
 * whenever the manager reports a path change. Default only fills in the default path and does not
 * save it. Save passes the field text to TrySetNewCachePath and either closes the panel or shows
 * the returned error, while Cancel reloads the stored path and closes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IxsaRa.CameraExtensions;
using IxsaRa.Core;

public class PathChangerUI : MonoBehaviour
{
    [SerializeField]
    private Button button_Default,
                  button_Cancel,
                  button_Save;
    [SerializeField]
    private TMP_InputField inputField_DiskCachePath;

    [SerializeField]
    private TMP_Text feedbackText;

    private string currentPath;

    void Start()
    {
        button_Default.onClick.AddListener(delegate
        {
            UpdateDiskCachePathInputText(DataCacheManager.instance.GetDefaultDiskCachePath());
        });
        button_Cancel.onClick.AddListener(ResetAndExit);
        button_Save.onClick.AddListener(SaveAndExit);

        inputField_DiskCachePath.onValueChanged.AddListener(delegate (string text) {
            // Default is disabled while the field already holds the default path, and enabled
            // again as soon as the text differs.
            button_Default.interactable = text != DataCacheManager.instance.GetDefaultDiskCachePath();
        });
        DataCacheManager.instance.diskCachePathChangedEvent.AddListener(UpdateDiskCachePathInputText);

        ReadCurrentPath();
    }

    private void OnEnable()
    {
        // Clears feedback from an earlier opening, then checks the stored path, not the field
        // text, for write access.
        feedbackText.text = "";
        ReadCurrentPath();

        if (!DataCacheManager.instance.IsDirectoryWritable(currentPath))
        { feedbackText.text = "Can not write to current path"; }
    }

    void Update()
    {

    }


    void SaveAndExit()
    {
        string errorText;
        // The panel only closes when the manager accepts the path; on failure the typed text stays
        // so it can be corrected.
        bool worked = DataCacheManager.instance.TrySetNewCachePath(inputField_DiskCachePath.text, out errorText);
        
        if (worked)
            closePanel(); 
        else
            feedbackText.text = errorText;
    }


    void ResetAndExit()
    {
        ReadCurrentPath();

        closePanel();
    }

    void ReadCurrentPath()
    {
        currentPath = DataCacheManager.instance.diskCachePath;
        UpdateDiskCachePathInputText(currentPath);
    }

    private void UpdateDiskCachePathInputText(string path)
    {
        inputField_DiskCachePath.text = path;
    }

    void closePanel()
    {
        gameObject.SetActive(false);
    }
}
