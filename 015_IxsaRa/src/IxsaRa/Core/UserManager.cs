using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    /// <summary>
    /// A participant of the session. The local user is this application's user: its device type,
    /// viewing setup and navigation platform come from the viewing rig, and its alias, navigation
    /// group, colour and avatar are the player's choices kept in PlayerPrefs. Remote users stand
    /// for the peers of the room. Each user is a component on its own child of the UserManager's
    /// GameObject (the local user first), where callers look it up.
    /// </summary>
    public class User : MonoBehaviour
    {
        public UnityEvent<string> userAliasChangedEvent = new UnityEvent<string>();
        public UnityEvent<string> navigationGroupChangedEvent = new UnityEvent<string>();
        public UnityEvent<string> userRoleChangedEvent = new UnityEvent<string>();

        private UserManager manager;
        private bool isLocal;
        private Peer peer;
        private ViewingSetup.DeviceType? deviceType;
        private string role;

        /// <summary>A user of manager on a new child of its GameObject; the local user when peer is null.</summary>
        internal static User Create(UserManager manager, Peer peer = null)
        {
            var go = new GameObject(peer == null ? "LocalUser" : "RemoteUser");
            go.transform.SetParent(manager.transform, false);
            User user = go.AddComponent<User>();
            user.manager = manager;
            user.peer = peer;
            user.isLocal = peer == null;
            return user;
        }

        public bool IsLocal() => isLocal;

        public Peer GetPeer() => peer;

        public ViewingSetup GetViewingSetup()
        {
            // A reference test, not Unity's destroyed-equals-null: while the scene is torn down the manager may be gone
            // before a caller's OnDisable, whose destroyed rig still answers its fields as in Unity.
            if (!isLocal || ViewingSetupManager.instance is null)
            {
                return null;
            }
            return ViewingSetupManager.instance.GetViewingSetup();
        }

        /// <summary>The device chosen with SetDeviceType, else the one the viewing rig was made for.</summary>
        public ViewingSetup.DeviceType GetDeviceType()
        {
            if (deviceType.HasValue)
            {
                return deviceType.Value;
            }
            ViewingSetup vs = GetViewingSetup();
            return vs != null ? vs.deviceType : ViewingSetup.DeviceType.DESKTOP;
        }

        public void SetDeviceType(ViewingSetup.DeviceType type)
        {
            deviceType = type;
        }

        /// <summary>The GameObject of the navigation platform that carries the viewing rig.</summary>
        public GameObject GetviewingSetupPlatformGO()
        {
            ViewingSetup vs = GetViewingSetup();
            return vs != null ? vs.GetNavigationPlatformGO() : null;
        }

        public NavigationPlatform GetNavigationPlatform()
        {
            GameObject go = GetviewingSetupPlatformGO();
            return go != null ? go.GetComponent<NavigationPlatform>() : null;
        }

        /// <summary>
        /// Camera pose relative to the navigation platform: the local rig's, or for a remote user
        /// the head pose its peer publishes (identity when it has none).
        /// </summary>
        public Matrix4x4 GetLocalCameraMatrix()
        {
            if (isLocal)
            {
                ViewingSetup vs = GetViewingSetup();
                return vs != null ? vs.CalcAndGetLocalCameraMatrix() : Matrix4x4.identity;
            }
            if (peer != null && peer.headTransform != null)
            {
                return Matrix4x4.TRS(peer.headTransform.localPosition, peer.headTransform.localRotation, Vector3.one);
            }
            return Matrix4x4.identity;
        }

        /// <summary>Account name of the local user; the name a remote peer announces.</summary>
        public string GetUserName()
        {
            if (!isLocal)
            {
                return peer != null && peer.userName != null ? peer.userName.Get() : "";
            }
            var userData = manager.database != null ? manager.database.userData : null;
            return userData != null ? userData.username : "";
        }

        public string GetUserAlias()
        {
            if (!isLocal)
            {
                return GetUserName();
            }
            return PlayerPrefs.GetString("UserAlias", "");
        }

        /// <summary>Stores the alias (PlayerPrefs "UserAlias") and reports a change.</summary>
        public void SetUserAlias(string alias)
        {
            alias = alias ?? "";
            if (alias == GetUserAlias() && PlayerPrefs.HasKey("UserAlias"))
            {
                return;
            }
            PlayerPrefs.SetString("UserAlias", alias);
            userAliasChangedEvent.Invoke(alias);
        }

        public void ClearUserAliasFromPrefs()
        {
            PlayerPrefs.DeleteKey("UserAlias");
            userAliasChangedEvent.Invoke(GetUserAlias());
        }

        public string GetNavigationGroup()
        {
            return isLocal ? PlayerPrefs.GetString("NavigationGroup", "") : "";
        }

        /// <summary>Stores the navigation group (PlayerPrefs "NavigationGroup") and reports a change.</summary>
        public void SetNavigationGroup(string group)
        {
            group = group ?? "";
            if (group == GetNavigationGroup() && PlayerPrefs.HasKey("NavigationGroup"))
            {
                return;
            }
            PlayerPrefs.SetString("NavigationGroup", group);
            navigationGroupChangedEvent.Invoke(group);
        }

        public Color GetUserColor()
        {
            string hex = PlayerPrefs.GetString("UserColor", "");
            if (isLocal && ColorUtility.TryParseHtmlString("#" + hex, out Color color))
            {
                return color;
            }
            return manager.defaultUserColor;
        }

        public void SetUserColor(Color color)
        {
            PlayerPrefs.SetString("UserColor", ColorUtility.ToHtmlStringRGBA(color));
        }

        public string GetAvatarType()
        {
            return PlayerPrefs.GetString("AvatarType", manager.defaultAvatarType);
        }

        public void SetAvatarType(string avatarType)
        {
            PlayerPrefs.SetString("AvatarType", avatarType);
        }

        /// <summary>The role picked from the manager's role list; the default role until one is picked.</summary>
        public string GetUserRole()
        {
            return string.IsNullOrEmpty(role) ? manager.GetDefaultRole() : role;
        }

        /// <summary>Sets the role by name (as a stage direction does) and announces it.</summary>
        public void SetUserRole(string newRole)
        {
            role = newRole;
            userRoleChangedEvent.Invoke(role);
        }

        /// <summary>Steps through the manager's roles by inc, wrapping around at both ends.</summary>
        public void SelectNextRole(int inc)
        {
            List<string> roles = manager.roles;
            if (roles == null || roles.Count == 0)
            {
                return;
            }
            int idx = roles.IndexOf(GetUserRole());
            idx = ((idx + inc) % roles.Count + roles.Count) % roles.Count;
            role = roles[idx];
            userRoleChangedEvent.Invoke(role);
        }
    }

    /// <summary>
    /// Singleton with the local user and the remote users of the room. After sign-in it fetches
    /// the user's configuration from the backend; when a session starts it has the avatar manager
    /// set up the local avatar.
    /// </summary>
    public class UserManager : MonoBehaviour
    {
        public static UserManager instance { get; private set; }

        public Database.Database database;

        public List<string> roles = new List<string> { "Default", "HMD" };
        public string defaultRole = "Default";
        public string defaultHMDRole = "HMD";
        public string ignorePOIRole = "IgnorePOI";
        public Color defaultUserColor = Color.white;
        public string defaultAvatarType = "";

        public bool userConfigurationDescriptionRequestHandledFlag = false;
        public IxsaRa.Database.UserConfigurationDescription userConfigurationDescription = null;

        private User localUser;
        private readonly Dictionary<int, User> remoteUsers = new Dictionary<int, User>();
        private NetworkConnection observedConnection;

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
            localUser = User.Create(this);
        }

        private void Start()
        {
            if (database != null)
            {
                database.AddAuthorizedListener(RequestUserConfigurationDescription);
            }
            if (ApplicationManager.instance != null)
            {
                ApplicationManager.instance.sessionStateChangedEvent.AddListener(OnSessionStateChangedEvent);
            }
        }

        public User GetLocalUser()
        {
            return localUser;
        }

        public List<User> GetRemoteUsers()
        {
            return new List<User>(remoteUsers.Values);
        }

        /// <summary>The users of list that are in navigation group; an empty group matches no one.</summary>
        public List<User> FilterUsersByNavigationGroup(string navigationGroup, List<User> users)
        {
            List<User> result = new List<User>();
            if (string.IsNullOrEmpty(navigationGroup))
            {
                return result;
            }
            foreach (User user in users)
            {
                if (user.GetNavigationGroup() == navigationGroup)
                {
                    result.Add(user);
                }
            }
            return result;
        }

        public string GetDefaultRole() => defaultRole;
        public string GetDefaultHMDRole() => defaultHMDRole;
        public string GetIgnorePOIRole() => ignorePOIRole;

        private void RequestUserConfigurationDescription()
        {
            userConfigurationDescriptionRequestHandledFlag = false;
            database.GetUserConfigurationDescription((IxsaRa.Database.UserConfigurationDescription ucd, string error) =>
            {
                if (error != null)
                {
                    Debug.LogWarning("No user configuration: " + error);
                    userConfigurationDescription = null;
                }
                else
                {
                    userConfigurationDescription = ucd;
                    // A configured navigation group is taken unless the player chose one.
                    if (ucd?.navigationDescription != null && !PlayerPrefs.HasKey("NavigationGroup")
                        && !string.IsNullOrEmpty(ucd.navigationDescription.navigationGroup))
                    {
                        localUser.SetNavigationGroup(ucd.navigationDescription.navigationGroup);
                    }
                }
                userConfigurationDescriptionRequestHandledFlag = true;
            });
        }

        /// <summary>
        /// On entering a scene session: follow the room's peers, and once the room is ready set up
        /// the local avatar. Leaving the session forgets the remote users.
        /// </summary>
        private void OnSessionStateChangedEvent(ApplicationManager.SessionState newState, ApplicationManager.SessionState oldState)
        {
            if (newState == ApplicationManager.SessionState.SCENE && NetworkManager.instance != null)
            {
                NetworkConnection connection = NetworkManager.instance.networkConnection;
                if (observedConnection != connection)
                {
                    observedConnection = connection;
                    connection.AddPeerJoinedListener(OnPeerJoined);
                    connection.AddPeerLeftListener(OnPeerLeft);
                    // each time the room is ready: also after a reconnect, as a dropped connection takes the avatar along
                    connection.AddRoomReadyListener(() =>
                    {
                        if (AvatarManager.instance != null)
                        {
                            AvatarManager.instance.InitAvatar(localUser, localUser.GetViewingSetup());
                        }
                    });
                }
            }
            else if (oldState == ApplicationManager.SessionState.SCENE)
            {
                foreach (User user in remoteUsers.Values)
                {
                    Destroy(user.gameObject);
                }
                remoteUsers.Clear();
            }
        }

        private void OnPeerJoined(Peer peer)
        {
            if (peer.IsOwnedByMe())
            {
                return;
            }
            OnPeerLeft(peer.clientId.Get());
            remoteUsers[peer.clientId.Get()] = User.Create(this, peer);
        }

        private void OnPeerLeft(int clientId)
        {
            if (remoteUsers.TryGetValue(clientId, out User user))
            {
                Destroy(user.gameObject);
                remoteUsers.Remove(clientId);
            }
        }
    }
}
