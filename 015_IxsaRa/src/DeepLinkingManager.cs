/*
 * Turns deep link URLs into stored session settings: room, scene, pose, scale, voice, demo login
 * and token, all read from the URL query. A single instance subscribes to the platform's deep link
 * event and also processes the launch URL. What happens next depends on the ApplicationManager
 * session state. In SCENE the link is applied at once as a scene switch. In IDLE or LOBBY it is
 * only stored with a pending flag, and HandlePendingDeepLinkAutostart later autostarts a room once
 * the session is in LOBBY.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using IxsaRa;
using IxsaRa.Core;

using System.Globalization;

public class DeepLinkingManager : MonoBehaviour
{
    public string deeplinkURL;
    public bool useDemoLogin = false;
    public string authToken = null;
    public bool enableVoice = false;
    public bool haveRoom = false;
    public string roomName = null;
    public bool haveScene = false;
    public string sceneId = null;
    public bool havePose = false;
    /// <summary>
    /// Set when a link arrives in IDLE or LOBBY state and cleared by ApplyDeepLinkFromLobbyState;
    /// while it is false, HandlePendingDeepLinkAutostart does nothing.
    /// </summary>
    public bool deepLinkAutostartPendingFlag = false;
    public Vector3 position = Vector3.zero;
    public Vector3 rotation = Vector3.zero;
    public float scale = 1.0f;

    /// <summary>
    /// Set by the first instance to run Awake; any later instance destroys its own GameObject.
    /// </summary>
    public static DeepLinkingManager Instance { get; private set; }

    /// <summary>
    /// Expects "x,y,z" and parses it with the invariant culture, so '.' is the decimal separator
    /// everywhere. Example: "10.5,-2,3" gives (10.5,-2,3), while null, "1,2" or any part that fails
    /// to parse returns dflt.
    /// </summary>
    Vector3 ParseVector3(string value, Vector3 dflt)
    {
        if (value == null) return dflt;
        string[] parts = value.Split(',');
        float x;
        float y;
        float z;

        if (parts.Length == 3 &&
            float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && 
            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && 
            float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            return new Vector3(x, y, z);
        return dflt;
    }

    private void Awake()
    {
        // If there is an instance, and it's not me, delete myself.
        if (Instance == null)
        {
            Instance = this;
            // The subscription covers links that arrive while the app runs; the direct call below
            // handles the URL the app was launched with, and an empty one is rejected by
            // IsDeepLinkActive.
            Application.deepLinkActivated += onDeepLinkActivated;
            Debug.Log("Application.absoluteURL: " + Application.absoluteURL);
            onDeepLinkActivated(Application.absoluteURL);
        }
        else
        {
            // Destroying the whole GameObject, not only this component, keeps the first instance
            // as the only subscriber.
            Destroy(this.gameObject);
            return;
        }
    }
    public void TestLinkA()
    {
        // Manual test hook that sends a fixed link through the same handler a real link uses.
        onDeepLinkActivated("vrapp://link.deeplink.example/?room=2263&scene=422060b9-e7fa-4f94-b9ae-34bc77b3360b&pos=10.0357,-2.50138,29.3859&rot=347.106,214.297,0&scale=1");
    }

    /// <summary>
    /// A link counts only if its query has a non-empty roomName or scene; new Uri throws
    /// UriFormatException for a non-empty string that is not a valid URI.
    /// </summary>
    private bool IsDeepLinkActive(string urlString)
    {
        if (String.IsNullOrEmpty(urlString))
            return false;

        var uri = new Uri(urlString);
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        if (!String.IsNullOrEmpty(query.Get("roomName")))
            return true;
        if (!String.IsNullOrEmpty(query.Get("scene")))
            return true;
        return false;
    }

    private void onDeepLinkActivated(string urlString)
    {
        if (IsDeepLinkActive(urlString) != true)
            return;

        // Every field is re-read from each accepted link, so a key missing from a newer link
        // becomes null or falls back to its default instead of keeping the older value.
        deeplinkURL = urlString;

        var uri = new Uri(urlString);
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);

        roomName = query.Get("roomName");
        // The have-flags compare against null, so a key absent from the query leaves its flag
        // false.
        haveRoom = roomName != null;

        sceneId = query.Get("scene");
        haveScene = sceneId != null;

        enableVoice = query.Get("voice") == "true";
        useDemoLogin = query.Get("demo") == "true";
        authToken = query.Get("token");

        position = ParseVector3(query.Get("pos"), Vector3.zero);
        rotation = ParseVector3(query.Get("rot"), Vector3.zero);
        float parsedScale;
        // A missing or unparsable scale falls back to 1. Example: scale=0.5 gives 0.5, and
        // scale=abc gives 1.
        scale = float.TryParse(query.Get("scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedScale) ? parsedScale : 1.0f;
        // havePose depends only on the pos key being present, even when its value failed to parse
        // and position fell back to zero.
        havePose = query.Get("pos") != null;

        Debug.Log("Deep Link activated: " 
            + roomName + " " 
            + sceneId + " " 
            + position 
            + " " + rotation 
            + " " + scale
            + " " + useDemoLogin
            + " " + enableVoice);

        //if initialized bevor changing lobby
        if (ApplicationManager.instance != null)
        {
            // In IDLE or LOBBY the link is only stored, and applying it is left to
            // HandlePendingDeepLinkAutostart. In any state other than these and SCENE, nothing
            // beyond the stored fields happens.
            if (ApplicationManager.instance.GetSessionState() == ApplicationManager.SessionState.IDLE ||
                ApplicationManager.instance.GetSessionState() == ApplicationManager.SessionState.LOBBY)
            {
                //store setup for deepling
                //wait till lobby is entered to set new values
                deepLinkAutostartPendingFlag = true;
            }
            else if(ApplicationManager.instance.GetSessionState() == ApplicationManager.SessionState.SCENE)
            {
                ApplyDeepLinkFromSceneState();
            }
        }
    }

    void ApplyDeepLinkFromLobbyState()
    {
        // With no room name, a new room description is built from the link's scene and URL. With a
        // room name, the room is fetched from the database and its scene is replaced by the link's
        // scene when one was given.
        if (String.IsNullOrWhiteSpace(roomName))
        {
            var roomDescription = RoomManager.instance.CreateNewRoomDescription("DeepLink Room", "RoomId passed by Deep Link", sceneId, deeplinkURL);
            ApplicationStartControl.instance.AutostartFromDeeplLink(roomDescription, true);
        }
        else
        {
            ApplicationManager.instance.database.GetRoomDescription(roomName, (roomDescription, error) =>
            {
                if (error != null)
                {
                    Debug.LogError("Error getting room description: " + error);
                    return;
                }

                Debug.Log("DeepLink - Room Description: " + roomDescription.id + " " + roomDescription.name + " " + roomDescription.title + " " + roomDescription.sceneId + " | " + sceneId  +" | " + roomDescription.url + " | " + haveScene + " | " + havePose);
                if (haveScene)
                    roomDescription.sceneId = sceneId;
                ApplicationStartControl.instance.AutostartFromDeeplLink(roomDescription);
            });
        }
        // The flag is cleared as soon as the request is issued, before the database callback runs,
        // so a repeated HandlePendingDeepLinkAutostart cannot start the lookup twice; a failed
        // lookup is only logged and not retried.
        deepLinkAutostartPendingFlag = false;
    }

    public void HandlePendingDeepLinkAutostart()
    {
        if (!deepLinkAutostartPendingFlag)
            return;
        if (ApplicationManager.instance != null)
        {
            // Only LOBBY triggers the autostart; in IDLE or any other state the flag stays set for
            // a later call.
            if (ApplicationManager.instance.GetSessionState() == ApplicationManager.SessionState.LOBBY)
            {
                //store setup for deepling
                //wait till lobby is entered to set new values
                ApplyDeepLinkFromLobbyState();
            }
        }
    }

    void ApplyDeepLinkFromSceneState()
    {
        if (!haveScene)
            return;
        // SetActiveSceneID is called only when the link names a scene other than the active one,
        // so applying the same link twice changes nothing.
        if (sceneId != SceneManager.instance.GetActiveSceneID())
        {
            SceneManager.instance.SetActiveSceneID(sceneId);
        }
    }

    public void ClearDeepLinkInfo()
    {
        // Resets only the three have-flags; roomName, sceneId, pose, scale and the pending flag
        // keep their values.
        haveRoom = haveScene = havePose = false;
    }

}
