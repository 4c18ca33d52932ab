/*
 * Manages navigation invites for the local user: it sends one-time and continuous invite poses,
 * keeps a registry of active invite poses, and moves the local navigation platform to a chosen
 * pose. On enable it attaches a device-specific input-binding component that calls back into this
 * singleton, and restores invite settings saved in PlayerPrefs; each setter writes its value back
 * there. Outgoing invites are NetworkNavigationInvitePose prefab instances created under this
 * object. An optional frontal offset along the target's local z axis can be added when an invite
 * is sent and subtracted again by ExecuteTransition. Consent dialogs for incoming invites are
 * created here, placed per device, and replaced whenever a new dialog opens or a one-time invite
 * is sent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using IxsaRa.ViewingSetupModule;
using IxsaRa.Navigation;
using IxsaRa.OldUI;

namespace IxsaRa.Core
{
    /// <summary>
    /// Singleton MonoBehaviour; other code reaches it through instance once Awake has run.
    /// </summary>
    public class NavigationInviteManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; later instances remove themselves and leave this
        /// unchanged.
        /// </summary>
        public static NavigationInviteManager instance { get; private set; }

        /// <summary>
        /// Acceptance type stamped onto the continuous invite pose; defaults to CONSENT and is
        /// overwritten in OnEnable when PlayerPrefs holds a saved value of 0 or 1.
        /// </summary>
        private NetworkNavigationInvitePose.AcceptanceType acceptanceTypeContinuousInvite = NetworkNavigationInvitePose.AcceptanceType.CONSENT;

        /// <summary>
        /// Distance along the target's local z axis added to an invite pose when a caller asks for
        /// the frontal offset; 0 leaves poses unchanged.
        /// </summary>
        private float inviteFrontalOffset = 0.0f;                // reference to the offset applied to the matrix of invite poses

        /// <summary>
        /// While false, ContinuousNavigationInvite returns immediately and no continuous pose is
        /// created.
        /// </summary>
        private bool continuousInviteEnabledFlag = false;        // flag of continuous invite send and receive
        private bool continuousInviteVisualizationEnabledFlag = false; // flag for enabling visualization of continuous invite
        
        private NetworkNavigationInvitePose.AcceptanceType acceptanceTypeOnetimeInvite = NetworkNavigationInvitePose.AcceptanceType.CONSENT; // flag of single-push invite acceptance type

        /// <summary>
        /// At most one one-time pose is held at a time: a new one-time invite destroys the previous
        /// one before creating another.
        /// </summary>
        private NetworkNavigationInvitePose onetimeInvitePose; // transform to be send when invite button is pressed once
        /// <summary>
        /// Created lazily by the first ContinuousNavigationInvite call after enabling, and
        /// destroyed when continuous invites are disabled.
        /// </summary>
        private NetworkNavigationInvitePose continuousInvitePose; // used transform when enable continuous invite

        private AudioSource audioSource;
        private AudioClip audioClipSendInvite;
        private AudioClip audioClipReceiveInvite;

        /// <summary>
        /// The single open consent dialog, or null; opening a dialog or sending a one-time invite
        /// destroys the old one first.
        /// </summary>
        private GameObject consentDialogGO;

        /// <summary>
        /// Invite poses known to this client, filled through RegisterNavigationInvitePose and
        /// DeregisterNavigationInvitePose; each pose appears at most once.
        /// </summary>
        private List<NetworkNavigationInvitePose> activeNavigationInvitePoses = new List<NetworkNavigationInvitePose>();

        /// <summary>
        /// Mirrors ApplicationManager's input-field selection event; while true, one-time invites
        /// are ignored.
        /// </summary>
        private bool inputFieldSelected;

        public UnityEvent<NetworkNavigationInvitePose> registerNavigationInvitePoseEvent = new UnityEvent<NetworkNavigationInvitePose>();
        public UnityEvent<NetworkNavigationInvitePose> deregisterNavigationInvitePoseEvent = new UnityEvent<NetworkNavigationInvitePose>();
        public UnityEvent<bool> enableContinuousInviteEvent = new UnityEvent<bool>();
        public UnityEvent inviteOffsetHasChanged = new UnityEvent();

        /// <summary>
        /// A second manager destroys only this component, not its GameObject, and returns before
        /// subscribing, so only the singleton listens for input-field selection.
        /// ApplicationManager.instance must already exist when this runs.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            else
            {
                instance = this;
            }
            ApplicationManager.instance.inputFieldSelectedEvent.AddListener(OnInputFieldSelectedEvent);
        }

        private void OnEnable()
        {
            // The AudioSource is optional; both PlayOneShot calls check it for null.
            audioSource = GetComponent<AudioSource>();
            audioClipSendInvite = Resources.Load<AudioClip>("Sounds/Air Plane Ding-SoundBible.com-496729130");
            audioClipReceiveInvite = Resources.Load<AudioClip>("Sounds/Air Plane Ding-SoundBible.com-496729130");

            // Attaches the input binding that matches the local device and points it back at this
            // manager; device types without a case here get no binding from this method, and
            // OnDisable removes the component again.
            switch (UserManager.instance.GetLocalUser().GetDeviceType())
            {
                case ViewingSetup.DeviceType.Desktop:
                    NavigationInviteInputBindingsDesktop inputBindingsD = gameObject.AddComponent<NavigationInviteInputBindingsDesktop>();
                    inputBindingsD.navigationInviteManager = this;
                    // Desktop bindings are created with target-invite support turned off.
                    inputBindingsD.targetInviteSupport = false;
                    break;
                case ViewingSetup.DeviceType.Mobile:
                    NavigationInviteInputBindingsMobiles inputBindingsDM = gameObject.AddComponent<NavigationInviteInputBindingsMobiles>();
                    inputBindingsDM.navigationInviteManager = this;
                    break;
                case ViewingSetup.DeviceType.XR_HMD:
                    NavigationInviteInputBindingsHMD inputBindingsX = gameObject.AddComponent<NavigationInviteInputBindingsHMD>();
                    inputBindingsX.navigationInviteManager = this;
                    break;
                case ViewingSetup.DeviceType.XR_HMD_HandTracking:
                    NavigationInviteInputBindingsHMD inputBindingsXH = gameObject.AddComponent<NavigationInviteInputBindingsHMD>();
                    inputBindingsXH.navigationInviteManager = this;
                    break;
            }

            // Saved settings are restored for every device type except Flystick. Each value goes
            // through its setter, which also writes it back to PlayerPrefs.
            if (UserManager.instance.GetLocalUser().GetDeviceType() != ViewingSetup.DeviceType.Flystick)
            {
                if (PlayerPrefs.HasKey("ContinuousInviteEnabled"))
                {
                    bool enabled = PlayerPrefs.GetInt("ContinuousInviteEnabled") == 1 ? true : false;
                    // EnableContinuousInvite returns early when the value matches the current
                    // flag, so a saved 0 leaves the default false untouched and fires no event.
                    EnableContinuousInvite(enabled);
                }

                if (PlayerPrefs.HasKey("ContinuousInviteVisualizationEnabled"))
                {
                    bool enabled = PlayerPrefs.GetInt("ContinuousInviteVisualizationEnabled") == 1 ? true : false;
                    EnableContinuousInviteVisualization(enabled);
                }

                if (PlayerPrefs.HasKey("InviteFrontalOffset"))
                {
                    inviteFrontalOffset = PlayerPrefs.GetFloat("InviteFrontalOffset");
                }

                // A stored 0 means ENFORCE and 1 means CONSENT; any other stored value leaves the
                // current acceptance type unchanged.
                if (PlayerPrefs.HasKey("ContinuousInviteAcceptanceTriggerType"))
                {
                    if (PlayerPrefs.GetInt("ContinuousInviteAcceptanceTriggerType") == 0)
                    {
                        SetAcceptanceTypeForContinuousInvite(NetworkNavigationInvitePose.AcceptanceType.ENFORCE);
                    }
                    else if (PlayerPrefs.GetInt("ContinuousInviteAcceptanceTriggerType") == 1)
                    {
                        SetAcceptanceTypeForContinuousInvite(NetworkNavigationInvitePose.AcceptanceType.CONSENT);
                    }
                }

                if (PlayerPrefs.HasKey("OnetimeInviteAcceptanceTriggerType"))
                {
                    if (PlayerPrefs.GetInt("OnetimeInviteAcceptanceTriggerType") == 0)
                    {
                        SetAcceptanceTypeForOnetimeInvite(NetworkNavigationInvitePose.AcceptanceType.ENFORCE);
                    }
                    else if (PlayerPrefs.GetInt("OnetimeInviteAcceptanceTriggerType") == 1)
                    {
                        SetAcceptanceTypeForOnetimeInvite(NetworkNavigationInvitePose.AcceptanceType.CONSENT);
                    }
                }
                
            }
        }
        
        /// <summary>
        /// Removes the binding component added for the local device type, then destroys the invite
        /// pose components this manager still references.
        /// </summary>
        private void OnDisable()
        {
            switch (UserManager.instance.GetLocalUser().GetDeviceType())
            {
	            case ViewingSetup.DeviceType.Desktop:
		            Destroy(gameObject.GetComponent<NavigationInviteInputBindingsDesktop>());
		            break;
	            case ViewingSetup.DeviceType.Mobile:
		            Destroy(gameObject.GetComponent<NavigationInviteInputBindingsMobiles>());
		            break;
	            case ViewingSetup.DeviceType.XR_HMD:
		            Destroy(gameObject.GetComponent<NavigationInviteInputBindingsHMD>());
		            break;
	            case ViewingSetup.DeviceType.XR_HMD_HandTracking:
	            // TangibleDisplayPhysical shares this branch and removes the HMD binding
	            // component.
	            case ViewingSetup.DeviceType.TangibleDisplayPhysical:
		            Destroy(gameObject.GetComponent<NavigationInviteInputBindingsHMD>());
		            break;
	            case ViewingSetup.DeviceType.Flystick:
		            Destroy(gameObject.GetComponent<NavigationInviteInputBindingsFlystick>());
		            break;
            }

            if (onetimeInvitePose != null)
            {
                Destroy(onetimeInvitePose);
            }

            if (continuousInvitePose != null)
            {
                Destroy(continuousInvitePose);
            }
        }

        /// <summary>
        /// Adds the pose only if it is not already listed and fires
        /// registerNavigationInvitePoseEvent only on that first addition, so listeners never see
        /// duplicates.
        /// </summary>
        public void RegisterNavigationInvitePose(NetworkNavigationInvitePose pose)
        {
            if (!activeNavigationInvitePoses.Contains(pose))
            {
                activeNavigationInvitePoses.Add(pose);
                registerNavigationInvitePoseEvent.Invoke(pose);
            }
        }

        /// <summary>
        /// Mirrors registration: the event fires only when the pose was present and has been
        /// removed.
        /// </summary>
        public void DeregisterNavigationInvitePose(NetworkNavigationInvitePose pose)
        {
            if (activeNavigationInvitePoses.Contains(pose))
            {
                activeNavigationInvitePoses.Remove(pose);
                deregisterNavigationInvitePoseEvent.Invoke(pose);
            }
        }

        // enable NavigationInvite to be sent to other users once
        public void OnetimeNavigationInvite(Matrix4x4 targetMat, bool applyFrontalOffsetFlag = false)
        {
            // Ignored while the application reports a selected input field; nothing is created or
            // destroyed and no sound plays.
            if (inputFieldSelected)
            {
                return;
            }

            // destroy current consent menu and pose
            if (consentDialogGO != null) {
                // DestroyImmediate removes the dialog and the previous pose within this call,
                // before the new pose is created below.
                DestroyImmediate(consentDialogGO);
            }
            if (onetimeInvitePose != null) {
                DestroyImmediate(onetimeInvitePose.gameObject);
            }

            // The prefab instance becomes a child of this manager's transform, with
            // worldPositionStays set to false.
            GameObject go = Instantiate(Resources.Load("Prefabs/NetworkNavigationInvitePose", typeof(GameObject)), transform, false) as GameObject;
            onetimeInvitePose = go.GetComponent<NetworkNavigationInvitePose>();
            
            // apply offset
            if (applyFrontalOffsetFlag)
            {
                // Post-multiplying moves the position along the target's own z axis, scaled by the
                // target's scale. Example: offset 1.5 and a target at the origin rotated 90
                // degrees about y with unit scale gives a position of (1.5, 0, 0).
                targetMat = targetMat * Matrix4x4.Translate(new Vector3(0, 0, inviteFrontalOffset));
            }

            // One-time invites always show their visualization, whereas continuous ones follow the
            // visualization flag.
            onetimeInvitePose.SetEnableVisualization(true);
            onetimeInvitePose.SetInvitorName(UserManager.instance.GetLocalUser().GetUserAlias());
            onetimeInvitePose.SetCreationTime(DateTime.UtcNow);
            onetimeInvitePose.SetNavigationGroup(UserManager.instance.GetLocalUser().GetNavigationGroup());
            onetimeInvitePose.SetInviteType(NetworkNavigationInvitePose.InviteType.ONETIME);
            onetimeInvitePose.SetAcceptanceType(acceptanceTypeOnetimeInvite);
            onetimeInvitePose.SetTransform(targetMat.GetPosition(), targetMat.rotation, targetMat.lossyScale);
            
            // play sound effect
            if (audioSource != null)
            {
                audioSource.PlayOneShot(audioClipSendInvite);   
            }

        }

        // enable NavigationInvite to be sent to other users continuously
        public void ContinuousNavigationInvite(Matrix4x4 targetMat, bool applyFrontalOffsetFlag = false)
        { 
            // Each call after enabling updates the same pose; while continuous invites are
            // disabled the call does nothing.
            if (!continuousInviteEnabledFlag)
            {
                return;
            }

            // The first call after enabling creates the pose and sets its creation time, name,
            // group, type and acceptance type once; later calls only move it.
            if (continuousInvitePose == null)
            {
                GameObject go = Instantiate(Resources.Load("Prefabs/NetworkNavigationInvitePose", typeof(GameObject)), transform, false) as GameObject;
                continuousInvitePose = go.GetComponent<NetworkNavigationInvitePose>();
                continuousInvitePose.SetEnableVisualization(continuousInviteVisualizationEnabledFlag);
                continuousInvitePose.SetCreationTime(DateTime.UtcNow);
                continuousInvitePose.SetInvitorName(UserManager.instance.GetLocalUser().GetUserAlias());
                // These listeners keep the continuous pose's invitor name and navigation group in
                // step with the local user after creation.
                UserManager.instance.GetLocalUser().userAliasChangedEvent.AddListener((string userAlias) =>
                {
                    continuousInvitePose.SetInvitorName(userAlias);
                });
                continuousInvitePose.SetNavigationGroup(UserManager.instance.GetLocalUser().GetNavigationGroup());
                UserManager.instance.GetLocalUser().navigationGroupChangedEvent.AddListener((string navGroup) =>
                {
                    continuousInvitePose.SetNavigationGroup(navGroup);
                });
                continuousInvitePose.SetInviteType(NetworkNavigationInvitePose.InviteType.CONTINUOUS);
                continuousInvitePose.SetAcceptanceType(acceptanceTypeContinuousInvite);
            }

            if (applyFrontalOffsetFlag)
            {
                // Same offset as for one-time invites, applied to the fresh target matrix on every
                // call, so it does not accumulate between calls.
                targetMat = targetMat * Matrix4x4.Translate(new Vector3(0, 0, inviteFrontalOffset));
            }
            continuousInvitePose.SetTransform(targetMat.GetPosition(), targetMat.rotation, targetMat.lossyScale);
        }

        // executes transition to a pose at invoking user
        public void ExecuteTransition(Vector3 pos, Quaternion rot, Vector3 scale, NavigationPlatform.TransitionType transitionType, NavigationPlatform.ReferenceMode referenceMode, bool applyFrontalOffsetInverselyFlag = false)
        {
            // create matrix from transform
            if (applyFrontalOffsetInverselyFlag)
            {
                // The offset is subtracted along the pose's local z axis so that a pose sent with
                // a frontal offset lands back on the original position; rotation and scale pass
                // through unchanged. Example: offset 1.5, position (1.5, 0, 0), rotation 90
                // degrees about y and unit scale give (0, 0, 0).
                Matrix4x4 mat = Matrix4x4.TRS(pos, rot, scale);
                // apply offset
                mat = mat * Matrix4x4.Translate(new Vector3(0, 0, -inviteFrontalOffset));
                // extract position
                pos = mat.GetPosition();
            }
            
            // Hands the move to the local user's navigation platform with the caller's transition
            // type and reference mode.
            UserManager.instance.GetLocalUser().GetNavigationPlatform().ApplyNavigationPose(pos, rot, scale, transitionType, referenceMode);
        }

        public bool ContinuousInviteIsEnabled()
        {
            return continuousInviteEnabledFlag;
        }

        public void EnableContinuousInvite(bool flag)
        {
            if (flag == continuousInviteEnabledFlag)
            {
                return;
            }
            // Only a real toggle has effects: the event fires, the value is saved, and disabling
            // destroys the continuous pose at once, so a later enable creates a new pose with a
            // new creation time.
            continuousInviteEnabledFlag = flag;
            enableContinuousInviteEvent.Invoke(continuousInviteEnabledFlag);
            PlayerPrefs.SetInt("ContinuousInviteEnabled", continuousInviteEnabledFlag ? 1 : 0);
            
            if (!continuousInviteEnabledFlag && continuousInvitePose != null)
            {
                DestroyImmediate(continuousInvitePose.gameObject);
            }
        }

        public bool ContinuousInviteVisualizationIsEnabled()
        {
            return continuousInviteVisualizationEnabledFlag;
        }

        public void EnableContinuousInviteVisualization(bool flag)
        {
            if (flag == continuousInviteVisualizationEnabledFlag)
            {
                return;
            }
            continuousInviteVisualizationEnabledFlag = flag;
            PlayerPrefs.SetInt("ContinuousInviteVisualizationEnabled", continuousInviteVisualizationEnabledFlag ? 1 : 0);

            // An existing continuous pose is updated in place; a pose created later reads the flag
            // at creation.
            if (continuousInvitePose != null)
            {
                continuousInvitePose.SetEnableVisualization(continuousInviteVisualizationEnabledFlag);
            }
        }

        public void SetInviteFrontalOffset(float value)
        {
            // Stores the offset, notifies listeners, then saves it; there is no range check, so a
            // negative value places poses behind the target.
            inviteFrontalOffset = value;
            inviteOffsetHasChanged.Invoke();
            PlayerPrefs.SetFloat("InviteFrontalOffset", value);
        }
        
        public float GetInviteFrontalOffset()
        {
            return inviteFrontalOffset;
        }

        /// <summary>
        /// Checks whether the given pose is the first instance (by creation time) of a continuous invite pose in a list of invite poses.
        /// </summary>
        /// <returns>Whether the given pose is the oldest instance of a continuous invite.</returns>
        public bool IsFirstContinuousInviteInstance(NetworkNavigationInvitePose pose, List<NetworkNavigationInvitePose> toCheckPoses = null)
        {
            // Scans for the continuous pose with the earliest creation time; the comparison is
            // strict, so on equal times the one listed first wins. Example: continuous poses A at
            // t=5 and B at t=2 make B the oldest, so only B returns true.
            NetworkNavigationInvitePose oldestCI = null;
			if (toCheckPoses == null)
			{
                // Without an explicit list, the registered active poses are checked.
                toCheckPoses = activeNavigationInvitePoses;
            }
            foreach (NetworkNavigationInvitePose invitePose in toCheckPoses)
            {
                if (invitePose.GetInviteType() == NetworkNavigationInvitePose.InviteType.CONTINUOUS)
                {
                    if (oldestCI == null)
                    {
                        oldestCI = invitePose;
                    }
                    else if (invitePose.GetCreationTime().CompareTo(oldestCI.GetCreationTime()) < 0)
                    {
                        oldestCI = invitePose;
                    }
                }
            }
            // Returns false when the list holds no continuous pose, and for any pose other than
            // the oldest one.
            return oldestCI != null ? oldestCI == pose : false;
        }

        private void OnInputFieldSelectedEvent(bool flag)
        {
            inputFieldSelected = flag;
        }

        public void OpenConsentDialog(NetworkNavigationInvitePose invitePose, string invitorName)
        {
            // Only one consent dialog exists at a time; any earlier one is destroyed immediately.
            CloseConsentDialog();

            // The dialog is first created under the MenuManager's transform; the device branches
            // below may re-parent it.
            consentDialogGO = Instantiate(Resources.Load("Prefabs/NavigationInviteConsentMenu", typeof(GameObject)), MenuManager.instance.transform, false) as GameObject;
            NavigationInviteConsentMenu consentDialog = consentDialogGO.GetComponent<NavigationInviteConsentMenu>();
            consentDialog.OpenConsentDialog(invitePose);

            ViewingSetup.DeviceType deviceType = UserManager.instance.GetLocalUser().GetDeviceType();

            // On head-mounted devices the canvas becomes world space and is parented to controller
            // origin 0, so it follows that controller.
            if(deviceType == ViewingSetup.DeviceType.XR_HMD || deviceType == ViewingSetup.DeviceType.XR_HMD_HandTracking)
            {
                consentDialog.SetConsentDialogText($"Press A/X \nto jump to \n<b> {invitorName} </b>");
                consentDialogGO.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                consentDialogGO.transform.SetParent(UserManager.instance.GetLocalUser().GetViewingSetup().GetControllerOrigin(0).transform);
                
                // to position the ui in front on the controller 
                consentDialogGO.transform.localPosition = new Vector3(0.065f, 0.092f, 0.0f);
                consentDialogGO.transform.localRotation = Quaternion.identity;
                // 0.5 * 0.001 = 0.0005, so a canvas 400 units wide ends up 0.2 world units wide on
                // the controller.
                consentDialogGO.transform.localScale = Vector3.one * 0.5f * 0.001f;
                
            }else if (deviceType == ViewingSetup.DeviceType.TangibleDisplayPhysical)
            {
                consentDialog.SetConsentDialogText($"Jump to \n<b> {invitorName} </b>");
                consentDialogGO.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                // Physical tangible displays use interaction origin 0 with the same placement and
                // scale as the controller case.
                consentDialogGO.transform.SetParent(UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(0).transform);
                
                // to position the ui in front on the controller 
                consentDialogGO.transform.localPosition = new Vector3(0.065f, 0.092f, 0.0f);
                consentDialogGO.transform.localRotation = Quaternion.identity;
                consentDialogGO.transform.localScale = Vector3.one * 0.5f * 0.001f;
            }
            else
            {
                // Other devices keep the prefab's canvas settings under the menu transform.
                consentDialog.SetConsentDialogText($"Jump to \n<b> {invitorName} </b>");
            }

            // play sound effect
            if (audioSource != null)
            {
                audioSource.PlayOneShot(audioClipReceiveInvite);
            }
        }

        private void CloseConsentDialog()
        {
            if (consentDialogGO != null) {
                DestroyImmediate(consentDialogGO);
            }
        }

        public NavigationInviteConsentMenu GetConsentDialogMenu()
        {
            // Returns null when no dialog is open.
            if (consentDialogGO != null)
            {
                return consentDialogGO.GetComponent<NavigationInviteConsentMenu>();
            }
            return null;
        }

        public List<NetworkNavigationInvitePose> GetActiveNavigationInvitePoses()
        {
            // Returns the live list rather than a copy, so a caller that changes it changes the
            // registry without firing the register or deregister events.
            return activeNavigationInvitePoses;
        }

        /// <summary>
        /// Returns a filtered list of navigation poses. <para/>
        /// Checks whether the provided navigation group navigates the original one. <para/>
        /// If both have no navigation group assigned to them, they are still in the same navigation group.
        /// </summary>
        /// <param name="navigationGroup">The target navigation group to check if a pose can be reached by.</param>
        public List<NetworkNavigationInvitePose> GetValidatedNavigationInvitePoseList(string navigationGroup)
        {
            // A pose passes if both groups are non-blank and equal, or if the pose has no group.
            // Example: a pose in group A passes for query A but is dropped for query B or a blank
            // query, while a pose with a blank group passes for any query.
            List<NetworkNavigationInvitePose> poses = new List<NetworkNavigationInvitePose>();
            foreach (NetworkNavigationInvitePose pose in GetActiveNavigationInvitePoses())
            {
                // check if given navigation group can reach the target invite pose
                bool valid = false;
                if (!string.IsNullOrWhiteSpace(pose.GetNavigationGroup()) && !string.IsNullOrWhiteSpace(navigationGroup))
                {
                    if (pose.GetNavigationGroup() == navigationGroup)
                    {
                        valid = true;
                    }
                }
                else if (string.IsNullOrWhiteSpace(pose.GetNavigationGroup()))
                {
                    valid = true;
                }
                if (valid)
                {
                    poses.Add(pose);
                }
            }
            return poses;
        }
        
        public void SetAcceptanceTypeForContinuousInvite(NetworkNavigationInvitePose.AcceptanceType acceptanceType)
        {
            // Also updates a continuous pose that already exists, so the change reaches an active
            // invite; ENFORCE is saved as 0, CONSENT as 1, and other values are not saved.
            acceptanceTypeContinuousInvite = acceptanceType;
            
            if(continuousInvitePose != null)
            {
                continuousInvitePose.SetAcceptanceType(acceptanceType);
            }
            
            if (acceptanceType == NetworkNavigationInvitePose.AcceptanceType.ENFORCE)
            {
                PlayerPrefs.SetInt("ContinuousInviteAcceptanceTriggerType", 0);
            }
            else if (acceptanceType == NetworkNavigationInvitePose.AcceptanceType.CONSENT)
            {
                PlayerPrefs.SetInt("ContinuousInviteAcceptanceTriggerType", 1);
            }

        }

        public void SetAcceptanceTypeForOnetimeInvite(NetworkNavigationInvitePose.AcceptanceType acceptanceType)
        {
            // Unlike the continuous setter, this leaves an already sent one-time pose untouched;
            // the new type applies from the next one-time invite.
            acceptanceTypeOnetimeInvite = acceptanceType;

            if (acceptanceTypeOnetimeInvite == NetworkNavigationInvitePose.AcceptanceType.ENFORCE)
            {
                PlayerPrefs.SetInt("OnetimeInviteAcceptanceTriggerType", 0);
            }
            else if (acceptanceTypeOnetimeInvite == NetworkNavigationInvitePose.AcceptanceType.CONSENT)
            {
                PlayerPrefs.SetInt("OnetimeInviteAcceptanceTriggerType", 1);
            }

        }

        public NetworkNavigationInvitePose.AcceptanceType GetAcceptanceTypeForContinuousInvite()
        {
            return acceptanceTypeContinuousInvite;
        }

        public NetworkNavigationInvitePose.AcceptanceType GetAcceptanceTypeForOnetimeInvite()
        {
            return acceptanceTypeOnetimeInvite;
        }
    }
}
