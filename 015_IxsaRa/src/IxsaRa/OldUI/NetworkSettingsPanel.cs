/*
 * Runs the network and voice settings panel. Setup finds each widget by name, forwards its changes
 * to NetworkManager or VoiceManager, and fills the widgets from VoiceManager's current state. Only
 * the board owner's copy does any of this; on other boards setup returns at once and the widget
 * fields stay null. While enabled, the owner's panel reloads the widgets whenever VoiceManager
 * reports a config or device-list change. Each frame it also shows the connection state and server
 * address.
 */
using TelneMex;
using UnityEngine;
using IxsaRa.UI;
using IxsaRa.Utility;

namespace IxsaRa.OldUI
{
    public class NetworkSettingsPanel : SettingsPanel
    {
        private UIText text_statistics;

        private UIToggle networkToggle;
        private UIToggle voiceToggle;
        private UIToggle muteToggle;
        private UIToggle optimizeForMusicToggle;
        private UIToggle enableSpatializationToggle;
        private UIToggle spatialToggle;
        private UIDropDown dropdown_micSelect;
        private UIInputField muteGroupInputField;
        private UIInputField speakGroupInputField;
        private UIToggle statusDetailToggle;

        public UIBoard uiBoard;

        protected override void SetInitialeValues()
        {
            // Non-owners exit before any lookup, which is why UpdateAudioSettings and
            // UpdateAudioDeviceList use null-conditional calls on every widget.
            if (!uiBoard.IsOwnedByMe()) return;

            //Text Statistics
            text_statistics = Utility.Utility.FindRecursive(gameObject, "NetworkText_statistics").GetComponent<UIText>();

            networkToggle = Utility.Utility.FindRecursive(gameObject, "Toggle_networkEnable").GetComponent<UIToggle>();

            voiceToggle = Utility.Utility.FindRecursive(gameObject, "Toggle_voiceEnable").GetComponent<UIToggle>();

            muteToggle = Utility.Utility.FindRecursive(gameObject, "Toggle_mute").GetComponent<UIToggle>();

            optimizeForMusicToggle = Utility.Utility.FindRecursive(gameObject, "Toggle_optimizeForMusic").GetComponent<UIToggle>();

            enableSpatializationToggle = Utility.Utility.FindRecursive(gameObject, "Toggle_enableSpatialization").GetComponent<UIToggle>();

            spatialToggle = Utility.Utility.FindRecursive(gameObject, "Toggle_spatial").GetComponent<UIToggle>();

            dropdown_micSelect = Utility.Utility.FindRecursive(gameObject, "Dropdown_micSelect").GetComponent<UIDropDown>();

            muteGroupInputField = Utility.Utility.FindRecursive(gameObject, "InputField_muteGroup").GetComponent<UIInputField>();

            speakGroupInputField = Utility.Utility.FindRecursive(gameObject, "InputField_speakGroup").GetComponent<UIInputField>();

            statusDetailToggle = Utility.Utility.FindRecursive(gameObject, "Toggle_statusDetail").GetComponent<UIToggle>();

            // The handlers are attached before UpdateAudioSettings fills the widgets below, and
            // each VoiceManager call passes true as its second argument.
            networkToggle.onValueChanged.AddListener(Core.NetworkManager.instance.EnableNetworking);

            voiceToggle.onValueChanged.AddListener(v => { VoiceManager.instance.SetEnable(v, true); });

            muteToggle.onValueChanged.AddListener(v => { VoiceManager.instance.SetMute(v, true); });

            optimizeForMusicToggle.onValueChanged.AddListener(v => { VoiceManager.instance.SetOptimizeForMusic(v, true); });

            enableSpatializationToggle.onValueChanged.AddListener(v => { VoiceManager.instance.SetEnableSpatialization(v, true); });

            spatialToggle.onValueChanged.AddListener(v => { VoiceManager.instance.SetSpatial(v, true); });

            muteGroupInputField.onValueChanged.AddListener(v => { VoiceManager.instance.SetMuteGroup(v, true); });

            speakGroupInputField.onValueChanged.AddListener(v => { VoiceManager.instance.SetSpeakGroup(v, true); });

            dropdown_micSelect.onValueChanged.AddListener(v => { VoiceManager.instance.SetDevice(v, true); });

            // The detail toggle maps to a level: on sends 2 and off sends 1. UpdateAudioSettings
            // reverses this by treating any level above 1 as on.
            statusDetailToggle.onValueChanged.AddListener(v => { VoiceManager.instance.SetStatusDetailLevel(v ? 2 : 1, true); });
            UpdateAudioSettings();
            UpdateAudioDeviceList();

            if(uiBoard.gameObject.GetComponent<UIAudioSourceManager>() != null)
            {
                RegisterUIElementsAudioManager();
            }
        }

        private void RegisterUIElementsAudioManager()
        {
            UIInteractable[] interactables = gameObject.GetComponentsInChildren<UIInteractable>(true);
            
            foreach (UIInteractable uii in interactables)
            {
                uii.RegisterAudioSourceManager(uiBoard.gameObject.GetComponent<UIAudioSourceManager>());
            }
        }

        void OnEnable()
        {
            // Each subscription is removed in OnDisable, so a panel that is re-enabled does not
            // register twice. If OnEnable runs before setup, the update methods do nothing,
            // because every widget call is null-conditional.
            if(uiBoard.IsOwnedByMe()) {
                VoiceManager.instance.OnAudioConfigChange.AddListener(UpdateAudioSettings);
                VoiceManager.instance.OnDeviceListChange.AddListener(UpdateAudioDeviceList);
            }
        }

        void OnDisable()
        {
            if (uiBoard.IsOwnedByMe()) {
                VoiceManager.instance.OnAudioConfigChange.RemoveListener(UpdateAudioSettings);
                VoiceManager.instance.OnDeviceListChange.RemoveListener(UpdateAudioDeviceList);
            }
        }

        void UpdateAudioSettings()
        {
            voiceToggle?.SetToggleState(VoiceManager.instance.enable);
            muteToggle?.SetToggleState(VoiceManager.instance.mute);
            optimizeForMusicToggle?.SetToggleState(VoiceManager.instance.optimizeForMusic);
            enableSpatializationToggle?.SetToggleState(VoiceManager.instance.enableSpatialization);
            spatialToggle?.SetToggleState(VoiceManager.instance.spatial);
            muteGroupInputField?.SetText(VoiceManager.instance.muteGroup);
            speakGroupInputField?.SetText(VoiceManager.instance.speakGroup);
            statusDetailToggle?.SetToggleState(VoiceManager.instance.statusDetailLevel > 1);
        }

        void UpdateAudioDeviceList()
        {
            // The options are replaced before the selection is set, so the device index refers to
            // the new list.
            dropdown_micSelect?.SetOptions(VoiceManager.instance.deviceNames);
            dropdown_micSelect?.SetValue(VoiceManager.instance.device);
        }

        void Update()
        {
            // This runs before the status code because text_statistics is found only during setup.
            if (initialize)
            {
                SetInitialeValues();
                initialize = false;
            }

            if (uiBoard.IsOwnedByMe())
            {
                // Without a connection object the status text is left as it was.
                if (Core.NetworkManager.instance.networkConnection == null) return;
                // Status Text
                string statusText = "";
                statusText += $"Network Connected: {Core.NetworkManager.instance.networkConnection.connected}";
                var server = Core.NetworkManager.instance.networkConnection.serverAddress;
                // Everything from the last '?' onward is removed, so "host/path?key=v" is shown as
                // "host/path"; an address with no '?' is shown whole.
                int queryIndex = server.LastIndexOf('?');
                if (queryIndex >= 0) server = server.Substring(0, queryIndex);
                statusText += $"\nServer Address: {server}";
                if (text_statistics != null)
                    text_statistics.SetText(statusText);
            }
        }
    }
}
