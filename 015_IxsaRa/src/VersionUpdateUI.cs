/*
 * Shows an update prompt when VersionManager announces a new release. Update checks each frame
 * until VersionManager.instance exists, then subscribes once. SetNewVersion opens the panels only
 * for a well-formed absolute release URL and stores that URL for the download buttons. Otherwise
 * it disables those buttons, shows the generic text and keeps the panels closed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IxsaRa.Core;
using IxsaRa.Database;

public class VersionUpdateUI : MonoBehaviour
{
    private VersionManager manager;

    [SerializeField]
    private string genericDownloadText = "";

    [SerializeField]
    private List<GameObject> updatePanel;

    [SerializeField]
    private List<TMP_Text> versionLink;

    [SerializeField]
    private List<Button> closeButton;

    [SerializeField]
    private List<Button> downloadButton;

    private string downloadLink = "";

    private void Awake()
    {
        OpenPanel(false);
    }


    private void Update()
    {
        // manager stays set after the first match, so the listener is added only once even though
        // this runs every frame.
        if (manager == null && VersionManager.instance != null)
        {
            manager = VersionManager.instance;
            manager.newVersionAvailableEvent.AddListener(SetNewVersion);
        }
    }
    private void Start()
    {
        foreach (Button btn in closeButton)
        {
            btn.onClick.AddListener(() => { OpenPanel(false); });
        }

        foreach (Button btn in downloadButton)
        {
            btn.onClick.AddListener(DownloadNewVersion);
        }
    }

    private void UpdateVersionText(string newText)
    {
        foreach(TMP_Text text in versionLink)
        {
            text.text = newText;
        }
    }

    public void SetNewVersion(AppRelease newRelease)
    {
        string appUrl = newRelease.url;
        // A relative path or an empty string fails this check and takes the else branch.
        if (System.Uri.IsWellFormedUriString(appUrl, System.UriKind.Absolute))
        {
            foreach (Button btn in downloadButton)
            {
                btn.interactable = true;
            }

            UpdateVersionText(newRelease.version);
            downloadLink = appUrl;
            OpenPanel(true);
        }
        else
        {
            foreach (Button btn in downloadButton)
            {
                btn.interactable = false;
            }

            UpdateVersionText(genericDownloadText);
            // The link is cleared as well, so DownloadNewVersion returns early even if a button is
            // clicked.
            downloadLink = "";
            OpenPanel(false);
        }
    }

    private void DownloadNewVersion()
    {
        // Guards against the empty link left by the constructor default or by a rejected release.
        if (string.IsNullOrWhiteSpace(downloadLink))
        {
            return;
        }

        Application.OpenURL(downloadLink);
    }

    private void OpenPanel(bool open)
    {
        foreach (GameObject panel in updatePanel)
        {
            panel.SetActive(open);
        }

    }

}
