/*
 * Tracks the avatars of networked peers and creates the local user's avatar. Peer join and leave
 * callbacks from the network connection add and remove entries in a dictionary keyed by client id.
 * Each frame, while fading is on, every other avatar gets a transparency computed from the
 * distance between its head and the local avatar's head. The fade setting is saved in PlayerPrefs
 * and broadcast through fadeActiveChangedEvent. HMD mount changes update the local avatar's
 * presence, with removal delayed by a one-second debounce.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IxsaRa;
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.People;
using IxsaRa.ViewingSetupModule;
using IxsaRa.Utility;
using TelneMex;
using UnityEngine.Events;
using Avatar = IxsaRa.People.Avatar;

namespace IxsaRa.Core
{
public class AvatarManager : MonoBehaviour
{
    public static AvatarManager instance { get; private set; }

    [SerializeField]
    private GameObject avatarPrefab;
	[SerializeField]
    private Database.Database database;
	[SerializeField]
    private AvatarConfigurations avatarConfigurations;
	[SerializeField]
    private NetworkConnection networkConnection;
	/// <summary>
	/// Both distances are in world units at platform scale 1. CalculateTransparency stretches them
	/// by each other avatar's platform scale, and fading happens between the end and start
	/// distances.
	/// </summary>
	[SerializeField]
    private float avatarFadeStart = 1.5f;
    [SerializeField]
    private float avatarFadeEnd = 0.5f;

    public UnityEvent<bool> fadeActiveChangedEvent = new UnityEvent<bool>();
    public UnityEvent<GameObject> avatarAddedEvent = new UnityEvent<GameObject>();
    /// <summary>
    /// Keyed by network client id; the fade loops skip any entry whose Avatar is localAvatar.
    /// </summary>
    private Dictionary<int, GameObject> avatarDict = new Dictionary<int, GameObject>();
    
    private Avatar localAvatar;
    private bool fadeActive = false;

    private void Awake()
    {
	    // Destroy(this) removes only the duplicate component and leaves its GameObject alive.
	    if (instance != null && instance != this) { Destroy(this); return; }
	    else { instance = this; }
	    
	    if (database?.userData?.groups != null && avatarConfigurations != null)
	    {
		    foreach (string group in database.userData.groups)
		    {
			    avatarConfigurations.AddAvatarsForGroup(group);
		    }
	    }
    }

    private void Start()
    {
	    if (networkConnection == null)
	    {
		    // The fallback has to come before the listener registration below, or that
		    // registration would run on a null connection.
		    networkConnection = NetworkManager.instance.networkConnection;
	    }
	    
	    networkConnection.AddPeerJoinedListener(AddAvatar);
	    networkConnection.AddPeerLeftListener(RemoveAvatar);

	    // The saved flag is re-broadcast so listeners such as UI toggles show the restored value.
	    if (PlayerPrefs.HasKey("AvatarFadeActive"))
	    {
		    fadeActive = PlayerPrefs.GetInt("AvatarFadeActive") == 1;
		    fadeActiveChangedEvent.Invoke(fadeActive);
	    }
    }

    private void Update()
    {
	    UpdateAvatarTransparency();
    }
    
	private void AddAvatar(Peer peer)
	{
		int clientId = peer.clientId.Get();
		
		// A peer is tracked only if it carries an Avatar itself or has one above it; otherwise it
		// is silently ignored.
		if (peer.gameObject.GetComponent<Avatar>() != null)
		{
			// Dictionary.Add throws if this client id is already present.
			avatarDict.Add(clientId, peer.gameObject);
			avatarAddedEvent.Invoke(peer.gameObject);
		}
		else if (peer.gameObject.GetComponentInParent<Avatar>() != null)
		{
			// In this branch the direct parent's object is stored, not necessarily the ancestor
			// that holds the Avatar.
			avatarDict.Add(clientId, peer.transform.parent.gameObject);
			avatarAddedEvent.Invoke(peer.transform.parent.gameObject);
		}
	}
	
	private void RemoveAvatar(int id)
	{
		// Unknown ids are ignored, and the avatar object itself is not destroyed here.
		if (avatarDict.ContainsKey(id))
		{
			avatarDict.Remove(id);
		}
	}
	
	public List<GameObject> GetAllAvatars()
	{
		return avatarDict.Values.ToList();
	}
	
    private void UpdateAvatarTransparency()
    {
	    if (localAvatar == null)
	    {
		    return;
	    }

	    if (!fadeActive)
	    {
		    return;
	    }

	    GameObject localAvatarHead;
	    
	    // this happens when traversal is setup incorrectly or the robot only avatar is in a scene
	    if (localAvatar.GetHeadGO() == null)
	    {
		    if (localAvatar.GetHeadwearSlotGO() == null)
		    {
			    return;
		    }
		    localAvatarHead = localAvatar.GetHeadwearSlotGO();
	    }
	    else
	    {
		    localAvatarHead = localAvatar.GetHeadGO();
	    }

	    float localScale = UserManager.instance.GetLocalUser().GetNavigationPlatform().transform.localScale.x;

	    foreach (GameObject otherAvatarGO in avatarDict.Values)
	    {
		    if (otherAvatarGO.GetComponent<Avatar>() == localAvatar)
		    {
			    continue;
		    }
		    
		    otherAvatarGO.GetComponent<Avatar>().ApplyTransparency(CalculateTransparency(otherAvatarGO, localAvatarHead, localScale));
	    }
	}

    private float CalculateTransparency(GameObject otherAvatarGO, GameObject localAvatarHead, float localScale)
    {
	    float scale = otherAvatarGO.GetComponent<Avatar>().GetPlatformScale();
	    
	    // Each distance is half the base value plus half the base value times scale. With the
	    // defaults and scale 1 this gives 1.5 and 0.5; with scale 3 it gives 3.0 and 1.0.
	    float startFadeDistance = avatarFadeStart * 0.5f + avatarFadeStart * 0.5f * scale;
	    float endFadeDistance = avatarFadeEnd * 0.5f + avatarFadeEnd * 0.5f * scale;
	    
	    GameObject otherAvatarHead = otherAvatarGO.GetComponent<Avatar>().GetHeadGO();
	    if (otherAvatarHead == null)
	    {
		    otherAvatarHead = otherAvatarGO.GetComponent<Avatar>().GetHeadwearSlotGO();
	    }

	    if (otherAvatarHead != null)
	    {
		    float distance = Vector3.Distance(localAvatarHead.transform.position, otherAvatarHead.transform.position);
		    distance = Mathf.Clamp(distance, endFadeDistance, startFadeDistance);
		    // At scale 1, a distance of 1.0 gives 1 - (0.5 / 1.0) = 0.5. A distance of 1.5 or more
		    // clamps to 0, and 0.5 or less clamps to 1.
		    return 1.0f - ( (distance - endFadeDistance) / (startFadeDistance - endFadeDistance) );
	    }
	    
	    // With no head or headwear slot, this returns 0, the same value SetFadeActive applies when
	    // fading is switched off.
	    return 0;
    }

    public void InitAvatar(User user, ViewingSetup viewingSetup)
    {
	    if (avatarPrefab == null)
	    {
		    return;
	    }

	    GameObject go = Instantiate(avatarPrefab);
	    go.transform.parent = transform;
	    CameraRaycastObjectRegistration.instance.RegisterObject(go, true);
	    // Parenting under the manager, raycast registration and network ownership happen before
	    // the Avatar is configured.
	    go.GetComponent<NetworkObject>().TakeOwnership();
	    
	    ViewingSetupToAvatarConnector vsAvatarConnector = go.AddComponent<ViewingSetupToAvatarConnector>(); // this happens before avatar assignment so that the listener is ready after avatar has been assigned
	    
	    localAvatar = go.GetComponent<Avatar>();
	    localAvatar.avatarChangedEvent.AddListener(vsAvatarConnector.LinkHandsAndBody);
	    localAvatar.SetAssetPath(user.GetAvatarType());
	    localAvatar.SetColor(user.GetUserColor());
	    localAvatar.SetLayerMask(LayerMask.NameToLayer("Avatars"));
	    // Called after the asset path, color and layer are set, with true for the local avatar.
	    localAvatar.Initialize(true);
	    
	    // The alias takes precedence, and the account name is used when the alias is blank.
	    if (!string.IsNullOrWhiteSpace(user.GetUserAlias()))
	    {
		    localAvatar.SetUserName(user.GetUserAlias());
	    }
	    else
	    {
		    localAvatar.SetUserName(user.GetUserName());
	    }
    }

    /// <summary>
    /// Starts true, so an unmount is the first change these handlers act on.
    /// </summary>
    private bool hmdMounted = true;
    private void OnHMDMounted()
    {
	    // RestartTracking runs on every mount call, before the duplicate-state check.
	    RestartTracking();
	    
	    if (hmdMounted)
	    {
		    return;
	    }
	    hmdMounted = true;
	    
	    if (localAvatar == null)
	    {
		    return;
	    }

	    localAvatar.SetUserPresenceState(true);
    }

    private void OnHMDUnmounted()
    {
	    if (!hmdMounted)
	    {
		    return;
	    }
	    hmdMounted = false;
	    
	    if (localAvatar == null)
	    {
		    return;
	    }
	    
	    StartCoroutine(HMDUnmountedDebounce());
    }

    IEnumerator HMDUnmountedDebounce()
    {
	    // if null then resolving the reference came too late and we cant set the presence state anymore
	    if (localAvatar == null)
	    {
		    yield break;
	    }
	    
	    // only works with hmd and not with simulators
	    yield return new WaitForSeconds(1.0f);
	    // if the hmd is back mounted, abort
	    if (hmdMounted)
	    { 
		    yield break;
	    }
	    
	    localAvatar.SetUserPresenceState(false);
    }

    public void RestartTracking()
    {
	    
    }

    public void DestroyLocalAvatar()
    {
	    if (localAvatar != null)
	    {
		    Destroy(localAvatar.gameObject);
	    }
    }

    public Avatar GetLocalAvatar()
    {
	    return localAvatar;
    }

    public bool GetFadeActive()
    {
	    return fadeActive;
    }

    public void SetFadeActive(bool active)
    {
	    fadeActive = active;

	    PlayerPrefs.SetInt("AvatarFadeActive", active ? 1 : 0);
	    
	    // Update stops applying transparency while fading is off, so other avatars are reset here
	    // to 0 once rather than staying at their last faded value.
	    if (!active)
	    {
		    foreach (GameObject otherAvatarGO in avatarDict.Values)
		    {
			    if (otherAvatarGO.GetComponent<Avatar>() == localAvatar)
			    {
				    continue;
			    }
		    
			    otherAvatarGO.GetComponent<Avatar>().ApplyTransparency(0);
		    }
	    }
	    fadeActiveChangedEvent.Invoke(fadeActive);
    }
}
}
