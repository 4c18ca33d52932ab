/*
 * Runs the navigation settings panel for the local user. Setup finds each widget by name under
 * this object and fills it from the local user's navigation platform components and the
 * NavigationInviteManager. It then wires each widget's change event to a handler that writes the
 * new value back. Setup runs once, on the first Update in which the inherited initialize flag is
 * set, and the widget fields stay null until then. The platform components may be absent, so every
 * read or write to them is guarded, while the widget lookups are not. Most slider labels are
 * written only inside the value-change handlers, so setup depends on those handlers firing.
 */
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.UI;
using IxsaRa.Utility;
using WebSocketSharp;

namespace IxsaRa.OldUI
{
    /// <summary>
    /// Takes the initialize flag from SettingsPanel and supplies the SetInitialeValues override
    /// that it drives.
    /// </summary>
    public class NavigationSettingsPanel : SettingsPanel
    {
        /// <summary>
        /// Each slider setting is held twice: the UISlider wrapper, which owns the label text, and
        /// the Unity Slider named "Slider" beneath it, whose onValueChanged carries the value.
        /// </summary>
        private UISlider uiSlider_translationVelocity;
        private Slider slider_translationVelocity;
        private UISlider uiSlider_rotationVelocity;
        private Slider slider_rotationVelocity;

        private UIToggle toggle_GroundfollowingSupport;
        private UISlider uiSlider_GroundfollowingPickHeightOffset;
        private Slider slider_GroundfollowingPickHeightOffset;
        private UISlider uiSlider_GroundfollowingPickDistance;
        private Slider slider_GroundfollowingPickDistance;

        private UIInputField inputField_NavigationGroup;

        private UIToggle toggle_SteeringSupport;
        private UIToggle toggle_TeleportSupport;
        private UIToggle toggle_WorldgrabSupport;

        private UIToggle toggle_continuousInvite;
        private UIToggle toggle_continuousInviteVisualization;
        private UISlider uiSlider_inviteFrontalOffset;
        private Slider slider_inviteFrontalOffset;
        private UIToggle toggle_ContinuousInviteForcedAccept;
        private UIToggle toggle_ContinuousInviteConsentAccept;
        private UIToggle toggle_OnetimeInviteForcedAccept;
        private UIToggle toggle_OnetimeInviteConsentAccept;

        /// <summary>
        /// Taken from the local user's navigation platform during setup. Any of these three may be
        /// null, and every handler that uses one checks for that first.
        /// </summary>
        private Navigation.NavigationBaseClass navigation;
        private Groundfollowing groundfollowing;
        private Steering steering;

        /// <summary>
        /// Must be assigned before setup runs, because setup reads its UIAudioSourceManager without
        /// a null check on the board itself.
        /// </summary>
        public UIBoard uiBoard;

        void Update()
        {
            // Setup is deferred and runs once. Clearing the flag after the call keeps the
            // listeners from being added again on later frames.
            if (initialize)
            {
                SetInitialeValues();
                initialize = false;
            }
        }

        protected override void SetInitialeValues()
        {
            // Steering is searched among the platform's children, while the other two components
            // must sit on the platform object itself.
            navigation = UserManager.instance.GetLocalUser().GetNavigationPlatform().GetComponent<Navigation.NavigationBaseClass>();
            groundfollowing = UserManager.instance.GetLocalUser().GetNavigationPlatform().GetComponent<Navigation.Groundfollowing>();
            steering = UserManager.instance.GetLocalUser().GetNavigationPlatform().GetComponentInChildren<Navigation.Steering>();

            //Translation Velocity Slider
            uiSlider_translationVelocity = Utility.Utility.FindRecursive(gameObject, "Slider_translationVelocity").GetComponent<UISlider>();
            // The lookup for "Slider" is limited to its own UISlider, so several wrappers can
            // share that child name without clashing.
            slider_translationVelocity = Utility.Utility.FindRecursive(uiSlider_translationVelocity.gameObject, "Slider").GetComponent<Slider>();
            slider_translationVelocity.onValueChanged.AddListener(TranslationVelocityOnValueChangedEvent);

            //Rotation Velocity Slider
            uiSlider_rotationVelocity = Utility.Utility.FindRecursive(gameObject, "Slider_rotationVelocity").GetComponent<UISlider>();
            slider_rotationVelocity = Utility.Utility.FindRecursive(uiSlider_rotationVelocity.gameObject, "Slider").GetComponent<Slider>();
            slider_rotationVelocity.onValueChanged.AddListener(RotationVelocityOnValueChangedEvent);

            //Groundfollowing Support enable
            toggle_GroundfollowingSupport = Utility.Utility.FindRecursive(gameObject, "Toggle_GroundfollowingSupport").GetComponent<UIToggle>();
            // The state is copied before the listener is attached, so nothing set here reaches
            // GroundfollowingSupportToggleOnValueChanged.
            if (groundfollowing != null) toggle_GroundfollowingSupport.SetToggleState(groundfollowing.GetEnabledFlag());
            toggle_GroundfollowingSupport.gameObject.GetComponent<Toggle>().onValueChanged.AddListener(GroundfollowingSupportToggleOnValueChanged);

            //Groundfollowing Starting Height Offset
            uiSlider_GroundfollowingPickHeightOffset = Utility.Utility.FindRecursive(gameObject, "Slider_GroundfollowingPickHeightOffset").GetComponent<UISlider>();
            slider_GroundfollowingPickHeightOffset = Utility.Utility.FindRecursive(uiSlider_GroundfollowingPickHeightOffset.gameObject, "Slider").GetComponent<Slider>();
            slider_GroundfollowingPickHeightOffset.onValueChanged.AddListener(GroundfollowingPickHeightOffsetOnValueChangedEvent);

            //Groundfollowing Pick Distance
            uiSlider_GroundfollowingPickDistance = Utility.Utility.FindRecursive(gameObject, "Slider_GroundfollowingPickDistance").GetComponent<UISlider>();
            slider_GroundfollowingPickDistance = Utility.Utility.FindRecursive(uiSlider_GroundfollowingPickDistance.gameObject, "Slider").GetComponent<Slider>();
            slider_GroundfollowingPickDistance.onValueChanged.AddListener(GroundfollowingPickDistanceOnValueChangedEvent);

            // Assigning Slider.value after the listeners above are attached fires them when the
            // value changes. That writes the label text and passes the same value back into
            // groundfollowing. If the value equals the slider's current one, no event fires and
            // the label keeps its scene text. Slider also clamps to its min and max, so an
            // out-of-range setting is narrowed and the clamped value is what gets written back.
            if (groundfollowing != null)
            {
                slider_GroundfollowingPickHeightOffset.value = groundfollowing.pickStartHeightOffset;
                slider_GroundfollowingPickDistance.value = groundfollowing.pickDistance;
            }

            //Navigation Group
            inputField_NavigationGroup = Utility.Utility.FindRecursive(gameObject, "Inputfield_NavigationGroup").GetComponent<UIInputField>();
            // A null or empty group leaves the field at its scene text. IsNullOrEmpty here is the
            // WebSocketSharp string extension.
            if (!UserManager.instance.GetLocalUser().GetNavigationGroup().IsNullOrEmpty())
            {
                inputField_NavigationGroup.SetText(string.Format("" + UserManager.instance.GetLocalUser().GetNavigationGroup()));
            }
            // The listener sits on the TMP_InputField inside the wrapper. Every edit, including
            // clearing the field to an empty string, replaces the local user's navigation group at
            // once.
            Utility.Utility.FindRecursive(inputField_NavigationGroup.gameObject, "InputField (TMP)").GetComponent<TMPro.TMP_InputField>().onValueChanged.AddListener(OnNavigationGroupValueChangedEvent);

            //Navigation Platform Toggles

            //Steering Support
            toggle_SteeringSupport = Utility.Utility.FindRecursive(gameObject, "Toggle_SteeringSupport").GetComponent<UIToggle>();
            // The steering, teleport and worldgrab toggles follow one pattern: copy the flag when
            // navigation exists, then attach the listener, so setting the initial state never
            // calls the Enable methods.
            if (navigation != null)
            {
                toggle_SteeringSupport.SetToggleState(navigation.steeringSupportFlag);
            }
            toggle_SteeringSupport.gameObject.GetComponent<Toggle>().onValueChanged.AddListener(SteeringSupportToggleOnValueChanged);

            //Teleport Support
            toggle_TeleportSupport = Utility.Utility.FindRecursive(gameObject, "Toggle_TeleportSupport").GetComponent<UIToggle>();
            if (navigation != null)
            {
                toggle_TeleportSupport.SetToggleState(navigation.teleportSupportFlag);
            }
            toggle_TeleportSupport.GetComponent<Toggle>().onValueChanged.AddListener(TeleportSupportToggleOnValueChanged);

            //Worldgrab Support
            toggle_WorldgrabSupport = Utility.Utility.FindRecursive(gameObject, "Toggle_WorldgrabSupport").GetComponent<UIToggle>();
            if (navigation != null)
            {
                toggle_WorldgrabSupport.SetToggleState(navigation.worldgrabSupportFlag);
            }
            toggle_WorldgrabSupport.GetComponent<Toggle>().onValueChanged.AddListener(WorldgrabSupportToggleOnValueChanged);


            //Enable Continuous Invite
            toggle_continuousInvite = Utility.Utility.FindRecursive(gameObject, "Toggle_continuousInvite").GetComponent<UIToggle>();
            // The toggle is set, to true, only when invite is already enabled. When invite is
            // disabled, the toggle keeps its scene state.
            if (NavigationInviteManager.instance.ContinuousInviteIsEnabled()) toggle_continuousInvite.SetToggleState(NavigationInviteManager.instance.ContinuousInviteIsEnabled());
            toggle_continuousInvite.GetComponent<Toggle>().onValueChanged.AddListener(ContinuousInviteToggleOnValueChanged);

            //Enable Continuous Invite Visualization
            toggle_continuousInviteVisualization = Utility.Utility.FindRecursive(gameObject, "Toggle_continuousInviteVisualization").GetComponent<UIToggle>();
            // The visualization toggle can be used only while the continuous invite toggle is on.
            // ContinuousInviteToggleOnValueChanged keeps the two in step afterwards.
            toggle_continuousInviteVisualization.GetComponent<Toggle>().interactable = toggle_continuousInvite.GetToggleState();
            if (NavigationInviteManager.instance.ContinuousInviteVisualizationIsEnabled() != toggle_continuousInviteVisualization.GetToggleState()) toggle_continuousInviteVisualization.SetToggleState(NavigationInviteManager.instance.ContinuousInviteVisualizationIsEnabled());
            toggle_continuousInviteVisualization.GetComponent<Toggle>().onValueChanged.AddListener(ContinuousInviteVisualizationToggleOnValueChanged);

            //Continuous Invite Frontal Offset
            uiSlider_inviteFrontalOffset = Utility.Utility.FindRecursive(gameObject, "Text_inviteFrontalOffset").GetComponent<UISlider>();
            UpdateInviteFrontalOffsetText(NavigationInviteManager.instance.GetInviteFrontalOffset());
            slider_inviteFrontalOffset = Utility.Utility.FindRecursive(uiSlider_inviteFrontalOffset.gameObject, "Slider").GetComponent<Slider>();
            uiSlider_inviteFrontalOffset.SetValue(NavigationInviteManager.instance.GetInviteFrontalOffset());
            slider_inviteFrontalOffset.onValueChanged.AddListener(InviteFrontalOffsetOnValueChangedEvent);

            //Navigation Acceptance Types
            toggle_ContinuousInviteForcedAccept = Utility.Utility.FindRecursive(gameObject, "Toggle_ContinuousInviteForcedAccept").GetComponent<UIToggle>();
            // Each acceptance toggle gets its listener before its state is set. If SetToggleState
            // raises the Toggle event, the handler only sends the manager the type it already
            // holds.
            toggle_ContinuousInviteForcedAccept.GetComponent<Toggle>().onValueChanged.AddListener(ContinuousInviteForcedAcceptToggleOnValueChanged);
            if (NavigationInviteManager.instance.GetAcceptanceTypeForContinuousInvite() == NetworkNavigationInvitePose.AcceptanceType.ENFORCE) toggle_ContinuousInviteForcedAccept.SetToggleState(true);

            toggle_ContinuousInviteConsentAccept = Utility.Utility.FindRecursive(gameObject, "Toggle_ContinuousInviteConsentAccept").GetComponent<UIToggle>();
            toggle_ContinuousInviteConsentAccept.GetComponent<Toggle>().onValueChanged.AddListener(ContinuousInviteConsentAcceptToggleOnValueChanged);
            if (NavigationInviteManager.instance.GetAcceptanceTypeForContinuousInvite() == NetworkNavigationInvitePose.AcceptanceType.CONSENT) toggle_ContinuousInviteConsentAccept.SetToggleState(true);

            toggle_OnetimeInviteForcedAccept = Utility.Utility.FindRecursive(gameObject, "Toggle_OnetimeInviteForcedAccept").GetComponent<UIToggle>();
            toggle_OnetimeInviteForcedAccept.GetComponent<Toggle>().onValueChanged.AddListener(OnetimeInviteForcedAcceptToggleOnValueChanged);
            if(NavigationInviteManager.instance.GetAcceptanceTypeForOnetimeInvite() == NetworkNavigationInvitePose.AcceptanceType.ENFORCE) toggle_OnetimeInviteForcedAccept.SetToggleState(true);

            toggle_OnetimeInviteConsentAccept = Utility.Utility.FindRecursive(gameObject, "Toggle_OnetimeInviteConsentAccept").GetComponent<UIToggle>();
            toggle_OnetimeInviteConsentAccept.GetComponent<Toggle>().onValueChanged.AddListener(OnetimeInviteConsentAcceptToggleOnValueChanged);
            if(NavigationInviteManager.instance.GetAcceptanceTypeForOnetimeInvite() == NetworkNavigationInvitePose.AcceptanceType.CONSENT) toggle_OnetimeInviteConsentAccept.SetToggleState(true);


            // This comes after all listeners are attached. Setting these values runs the velocity
            // handlers, which relabel the sliders, write the values back to steering and save them
            // to PlayerPrefs.
            if (steering != null)
            {
                slider_translationVelocity.value = steering.transVel;
                slider_rotationVelocity.value = steering.rotVel;
            }

            // Audio registration happens only when the board carries a UIAudioSourceManager;
            // otherwise the elements get none.
            if(uiBoard.gameObject.GetComponent<UIAudioSourceManager>() != null)
            {
                RegisterUIElementsAudioManager();
            }
        }

        private void RegisterUIElementsAudioManager()
        {
            // The true argument includes inactive children, so elements on hidden parts of the
            // panel are registered as well.
            UIInteractable[] interactables = gameObject.GetComponentsInChildren<UIInteractable>(true);
            
            foreach (UIInteractable uii in interactables)
            {
                uii.RegisterAudioSourceManager(uiBoard.gameObject.GetComponent<UIAudioSourceManager>());
            }
        }

        private void ContinuousInviteToggleOnValueChanged(bool flag)
        {
            // The visualization toggle's interactable state is updated before the manager is told,
            // keeping the rule set during setup.
            toggle_continuousInviteVisualization.GetComponent<Toggle>().interactable = flag;
            NavigationInviteManager.instance.EnableContinuousInvite(flag);
        }

        private void ContinuousInviteVisualizationToggleOnValueChanged(bool flag)
        {
            NavigationInviteManager.instance.EnableContinuousInviteVisualization(flag);
        }

        private void InviteFrontalOffsetOnValueChangedEvent(float value)
        {
            UpdateInviteFrontalOffsetText(value);
            NavigationInviteManager.instance.SetInviteFrontalOffset(value);
        }
        
        private void UpdateInviteFrontalOffsetText(float value)
        {
            // The format 0.# shows at most one decimal place, so 2 prints as "2" and 1.5 as "1.5".
            uiSlider_inviteFrontalOffset.SetText(string.Format("Invite Frontal Offset [m]: {0:0.#}", value));
        }

        private void TranslationVelocityOnValueChangedEvent(float value)
        {
            uiSlider_translationVelocity.SetText(string.Format("Translation Velocity [m/sec]: {0:0.#}", value));
            if (steering != null) steering.transVel = value;
            // Stored under the TranslationVelocity key whether or not a steering component exists.
            PlayerPrefs.SetFloat("TranslationVelocity", value);
        }

        private void RotationVelocityOnValueChangedEvent(float value)
        {
            uiSlider_rotationVelocity.SetText(string.Format("Rotation Velocity [°/sec]: {0:0.#}", value));
            if (steering != null) steering.rotVel = value;
            // As with translation, the value is saved under RotationVelocity even when steering is
            // null.
            PlayerPrefs.SetFloat("RotationVelocity", value);
        }

        private void OnNavigationGroupValueChangedEvent(string text)
        {
            UserManager.instance.GetLocalUser().SetNavigationGroup(text);
        }

        private void GroundfollowingSupportToggleOnValueChanged(bool flag)
        {
            // With no groundfollowing component the toggle still moves but the change goes
            // nowhere. The trailing true is passed through as given.
            groundfollowing?.SetEnabledFlag(flag, true);
        }

        private void GroundfollowingPickHeightOffsetOnValueChangedEvent(float value)
        {
            uiSlider_GroundfollowingPickHeightOffset.SetText(string.Format("Pick Height Offset [m]: {0:0.#}", value));
            groundfollowing?.SetPickStartHeightOffset(value, true);
        }

        private void GroundfollowingPickDistanceOnValueChangedEvent(float value)
        {
            uiSlider_GroundfollowingPickDistance.SetText(string.Format("Pick Distance [m]: {0:0.#}", value));
            groundfollowing?.SetPickDistance(value, true);
        }

        private void SteeringSupportToggleOnValueChanged(bool value)
        {
            // The Enable call is made only when navigation was found at setup; otherwise the
            // toggle changes on screen alone.
            if (navigation != null) navigation.EnableSteeringSupport(value);
        }

        private void TeleportSupportToggleOnValueChanged(bool value)
        {
            if (navigation != null) navigation.EnableTeleportSupport(value);
        }

        private void WorldgrabSupportToggleOnValueChanged(bool value)
        {
            if (navigation != null) navigation.EnableWorldgrabSupport(value);
        }

        /// <summary>
        /// Only switching a toggle on changes the manager; switching one off is ignored. The
        /// acceptance type therefore stays at whichever toggle of the pair was last turned on.
        /// </summary>
        private void ContinuousInviteForcedAcceptToggleOnValueChanged(bool value)
        {
            if(value) NavigationInviteManager.instance.SetAcceptanceTypeForContinuousInvite(NetworkNavigationInvitePose.AcceptanceType.ENFORCE);
        }

        private void ContinuousInviteConsentAcceptToggleOnValueChanged(bool value)
        {
            if(value) NavigationInviteManager.instance.SetAcceptanceTypeForContinuousInvite(NetworkNavigationInvitePose.AcceptanceType.CONSENT);
        }

        /// <summary>
        /// The one-time pair follows the same on-only rule, but through the separate one-time
        /// acceptance setting.
        /// </summary>
        private void OnetimeInviteForcedAcceptToggleOnValueChanged(bool value)
        {
            if(value) NavigationInviteManager.instance.SetAcceptanceTypeForOnetimeInvite(NetworkNavigationInvitePose.AcceptanceType.ENFORCE);
        }

        private void OnetimeInviteConsentAcceptToggleOnValueChanged(bool value)
        {
            if(value) NavigationInviteManager.instance.SetAcceptanceTypeForOnetimeInvite(NetworkNavigationInvitePose.AcceptanceType.CONSENT);
        }
    }
}
