/*
 * Connects Unity voice chat to a web view: outgoing commands (add or remove a peer, per-peer
 * messages, audio settings) are serialized with JsonUtility and sent through WebViewMessenger, and
 * incoming JSON is routed by its type in HandleWebMessage. Setters change the shared settings and
 * localSettings objects and only mark them dirty. Update then pushes the changes once, but only
 * after SetLocalPeer has supplied a local peer. Awake registers the web message receiver and a
 * disconnect listener, asks for the device list, and restores saved preferences without writing
 * them back.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;

namespace TelneMex
{
public class VoiceManager : Singleton<VoiceManager>
{
	public bool queriedDevices = false;
	/// <summary>
	/// Replaced as a whole each time a "devices" message arrives.
	/// </summary>
	public List<AudioInputDevice> deviceList = new List<AudioInputDevice>();
	protected AudioSettings settings = new AudioSettings();
	protected LocalAudioSettings localSettings = new LocalAudioSettings();

	private bool settingsChanged = false;
	private AudioPeer localPeer = null;

	public UnityEvent OnAudioConfigChange = new UnityEvent();
	public UnityEvent OnTemporaryMuteChange = new UnityEvent();
	public UnityEvent<bool> OnAudioActivityChange = new UnityEvent<bool>();
	public UnityEvent OnDeviceListChange = new UnityEvent();

	Dictionary<int, AudioPeer> peers = new Dictionary<int, AudioPeer>();

	/// <summary>
	/// Drops entries named "default" and returns an empty list when deviceList is null; for
	/// example, devices "default" and "Mic A" yield just "Mic A".
	/// </summary>
	public List<string> deviceNames
	{
		get
		{
			if (this.deviceList != null)
				return deviceList.Where(d => d.name != "default").Select(d => d.name).ToList();
			else
				return new List<string>();
		}
	}

	/// <summary>
	/// Marks settings dirty even if nothing else changed, so the next Update sends the current
	/// settings for the new peer.
	/// </summary>
	public void SetLocalPeer(AudioPeer peer)
	{
		this.localPeer = peer;
		this.UpdateSettings();
	}

	/// <summary>
	/// The reply arrives later as a "devices" message, so the event raised here fires before the
	/// list is replaced. The method always returns true, which marks the devices as queried in
	/// Awake after the first request.
	/// </summary>
	public bool QueryDevices()
	{
		WebViewMessenger.Instance.SendMessageToWeb(JsonUtility.ToJson(new PeerMessage { type = "queryDevices" }));
		// array returned asynchronously
		this.OnDeviceListChange.Invoke();
		return true;
	}

	/// <summary>
	/// Registered in Awake as the disconnect listener.
	/// </summary>
	protected void Restart()
	{
		WebViewMessenger.Instance.Reload(); // this will recreate the VoiceSystem
		// the voice system still has the old audio settings though, so send them again
		this.UpdateSettings();
	}

	/// <summary>
	/// Preferences are restored with saveToPrefs false so loading them does not rewrite them.
	/// temporaryMute is not among the restored keys.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		NetworkConnectionBase.GetInstance().AddDisconnectListener(this.Restart);
		WebViewMessenger.Instance.SetMessageReceiver(this.HandleWebMessage);

		// query the audio devices if they are not already queried
		if (!this.queriedDevices)
			this.queriedDevices = this.QueryDevices();

		// read the voice settings from the preferences
		if (PlayerPrefs.HasKey("Voice.enable"))
			this.SetEnable(PlayerPrefs.GetInt("Voice.enable") == 1, false);

		if (PlayerPrefs.HasKey("Voice.mute"))
			this.SetMute(PlayerPrefs.GetInt("Voice.mute") == 1, false);

		if (PlayerPrefs.HasKey("Voice.spatial"))
			this.SetSpatial(PlayerPrefs.GetInt("Voice.spatial") == 1, false);

		if (PlayerPrefs.HasKey("Voice.enableSpatialization"))
			this.SetEnableSpatialization(PlayerPrefs.GetInt("Voice.enableSpatialization") == 1, false);

		if (PlayerPrefs.HasKey("Voice.device"))
			this.SetDevice(PlayerPrefs.GetString("Voice.device"), false);

		if (PlayerPrefs.HasKey("Voice.optimizeForMusic"))
			this.SetOptimizeForMusic(PlayerPrefs.GetInt("Voice.optimizeForMusic") == 1, false);

		if (PlayerPrefs.HasKey("Voice.muteGroup"))
			this.SetMuteGroup(PlayerPrefs.GetString("Voice.muteGroup"), false);

		if (PlayerPrefs.HasKey("Voice.speakGroup"))
			this.SetSpeakGroup(PlayerPrefs.GetString("Voice.speakGroup"), false);

		if (PlayerPrefs.HasKey("Voice.statusDetailLevel"))
			this.SetStatusDetailLevel(PlayerPrefs.GetInt("Voice.statusDetailLevel"), false);
	}

	/// <summary>
	/// Only sets a flag, so several setter calls in one frame produce one message from Update.
	/// </summary>
	protected void UpdateSettings()
	{
		this.settingsChanged = true;
	}

	/// <summary>
	/// The flag is cleared only when a local peer exists, so changes made before then stay pending.
	/// The peer receives a new AudioSettings built from settings, then both settings objects go to
	/// the web view and OnAudioConfigChange fires.
	/// </summary>
	protected virtual void Update()
	{
		if (this.settingsChanged && this.localPeer != null)
		{
			// update my settings
			this.settingsChanged = false;
			this.localPeer.settings.Set(new AudioSettings(settings));
			this.UpdateLocalAudioSettings();
			this.OnAudioConfigChange.Invoke();
		}
	}

	/// <summary>
	/// Messages with a null message field are only logged. "devices" and "vad" are handled without
	/// a peer lookup. Every other type needs a peer registered under peerId, otherwise an error is
	/// logged. "status" updates that peer's state, and any other type is passed to the peer through
	/// SendPeerMessage.
	/// </summary>
	private void HandleWebMessage(string message)
	{
		PeerMessage receiveMessage = JsonUtility.FromJson<PeerMessage>(message);
		if (receiveMessage.message != null)
		{
			if (receiveMessage.type == "devices")
			{
				DeviceList deviceList = JsonUtility.FromJson<DeviceList>(receiveMessage.message);
				this.deviceList = deviceList.list;
				this.OnDeviceListChange.Invoke();
				return;
			}
			else if (receiveMessage.type == "vad")
			{
				// voice activity detected
				bool activity; 
				// The text must parse as a bool and a local peer must exist, otherwise the message
				// is dropped without a log.
				if (bool.TryParse(receiveMessage.message, out activity) && this.localPeer != null)
				{
					this.localPeer.audioActivity.SetIfChanged(activity);
					this.OnAudioActivityChange.Invoke(activity);
				}
				return;
			}

			AudioPeer peer;
			if (peers.ContainsKey(receiveMessage.peerId))
				peer = peers[receiveMessage.peerId];
			else
			{
				Debug.LogError("No peer found for id " + receiveMessage.peerId);
				return;
			}

			if (receiveMessage.type == "status")
			{
				// webrtc peerconnection state change
				PeerStatus status;
				int statusValue;
				if (int.TryParse(receiveMessage.message, out statusValue))
				{
					// The integer is cast directly, so the web side's numbers must match
					// PeerStatus values; for example, "2" becomes (PeerStatus)2.
					status = (PeerStatus) statusValue;
					peer.UpdateStatus(status);
				}
				else
				{
					Debug.LogError("Could not parse status message from peer " + receiveMessage.peerId + ": " + receiveMessage.message);
				}
			}
			else
			{
				// network message
				peer.SendPeerMessage(receiveMessage.message);
			}
		}
		else
		{
			Debug.Log("Received other message from the web view: " + receiveMessage.peerId + " " + receiveMessage.type + " - " + receiveMessage.message + ", " + message);
		}
	}

	/// <summary>
	/// The peer is stored before the web view is told, so its replies can find it. A repeated
	/// peerId replaces the earlier peer.
	/// </summary>
	public void AddPeer(AudioPeer peer, int peerId, int myId, RTCConfiguration rtcConfig)
	{
		this.peers[peerId] = peer;
		WebViewMessenger.Instance.SendMessageToWeb(JsonUtility.ToJson(new AddPeerMessage(peerId, myId, rtcConfig)));
	}

	/// <summary>
	/// Removing an unknown id changes nothing locally, but the remove message is still sent.
	/// </summary>
	public void RemovePeer(int peerId)
	{
		this.peers.Remove(peerId);
		WebViewMessenger.Instance.SendMessageToWeb(JsonUtility.ToJson(new RemovePeerMessage(peerId)));
	}

	/// <summary>
	/// JsonUtility writes the public fields, and the type field names the command for the web side.
	/// </summary>
	private class AddPeerMessage
	{
		public string type = "addPeer";
		public int peerId;
		public int myId;
		public RTCConfiguration config;

		public AddPeerMessage(int peerId, int myId, RTCConfiguration config)
		{
			this.peerId = peerId;
			this.myId = myId;
			this.config = config;
		}
	}

	private class RemovePeerMessage
	{
		public string type = "removePeer";
		public int peerId;

		public RemovePeerMessage(int peerId)
		{
			this.peerId = peerId;
		}
	}

	/// <summary>
	/// JsonUtility cannot read a top-level JSON array, so the device array arrives wrapped in an
	/// object with a "list" field.
	/// </summary>
	[System.Serializable]
	private class DeviceList
	{
		public List<AudioInputDevice> list;
	}

	/// <summary>
	/// Used both for parsing incoming messages and for building outgoing "message" commands. peerId
	/// and myId default to -1 when a message leaves them out.
	/// </summary>
	private class PeerMessage
	{
		public static PeerMessage createPeerMessage(int peerId, string message, bool buffer)
		{
			return new PeerMessage { type = "message", peerId = peerId, message = message, buffer = buffer };
		}

		public string type;
		public int peerId = -1;
		public int myId = -1;
		public string message;
		public bool buffer = true;
	}

	/// <summary>
	/// Forwards a message addressed to peerId to the web view as a "message" command.
	/// </summary>
	public void HandlePeerMessage(int peerId, string message, bool buffer)
	{
		WebViewMessenger.Instance.SendMessageToWeb(JsonUtility.ToJson(PeerMessage.createPeerMessage(peerId, message, buffer)));
	}

	private class UpdateAudioSettingsMessage
	{
		public string type = "peerAudioSettings";
		public int peerId;
		public AudioSettings settings;
		public UpdateAudioSettingsMessage(int peerId, AudioSettings settings)
		{
			this.peerId = peerId;
			this.settings = settings;
		}
	}

	/// <summary>
	/// Sent immediately, without going through the dirty flag.
	/// </summary>
	public void UpdatePeerAudioSettings(int peerId, AudioSettings settings)
	{
		WebViewMessenger.Instance.SendMessageToWeb(JsonUtility.ToJson(new UpdateAudioSettingsMessage(peerId, settings)));
	}

	private class UpdateLocalAudioSettingsMessage
	{
		public string type = "localAudioSettings";
		public AudioSettings settings;
		public LocalAudioSettings localSettings;
		public UpdateLocalAudioSettingsMessage(AudioSettings settings, LocalAudioSettings localSettings)
		{
			this.settings = settings;
			this.localSettings = localSettings;
		}
	}

	/// <summary>
	/// Called from Update whenever the settings are dirty.
	/// </summary>
	public void UpdateLocalAudioSettings()
	{
		WebViewMessenger.Instance.SendMessageToWeb(JsonUtility.ToJson(new UpdateLocalAudioSettingsMessage(this.settings, this.localSettings)));
	}

	public bool enable { get { return this.settings.enable; } }
	/// <summary>
	/// Shared pattern for the setters: the preference is written even when the value is unchanged,
	/// but the settings are marked dirty only on a real change. Booleans are stored as 1 or 0.
	/// </summary>
	public void SetEnable(bool value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetInt("Voice.enable", value ? 1 : 0);
		if (settings.enable == value)
			return;
		settings.enable = value;
		this.UpdateSettings();
	}

	public bool mute { get { return this.settings.mute; } }
	public void SetMute(bool value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetInt("Voice.mute", value ? 1 : 0);
		if (settings.mute == value)
			return;
		settings.mute = value;
		this.UpdateSettings();
	}

	public bool temporaryMute { get { return this.settings.temporaryMute; } }
	/// <summary>
	/// Has no preference key, so the value lasts only for the session.
	/// </summary>
	public void SetTemporaryMute(bool value)
	{
		if (settings.temporaryMute == value)
			return;
		settings.temporaryMute = value;
		this.UpdateSettings();
	}

	public string muteGroup { get { return this.settings.muteGroup; } }
	/// <summary>
	/// Strings are compared by value, so setting equal text does not mark the settings dirty.
	/// </summary>
	public void SetMuteGroup(string value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetString("Voice.muteGroup", value);
		if (settings.muteGroup == value)
			return;
		settings.muteGroup = value;
		this.UpdateSettings();
	}

	public string speakGroup { get { return this.settings.speakGroup; } }
	public void SetSpeakGroup(string value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetString("Voice.speakGroup", value);
		if (settings.speakGroup == value)
			return;
		settings.speakGroup = value;
		this.UpdateSettings();
	}

	public bool spatial { get { return this.settings.spatial; } }
	public void SetSpatial(bool value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetInt("Voice.spatial", value ? 1 : 0);
		if (settings.spatial == value)
			return;
		settings.spatial = value;
		this.UpdateSettings();
	}

	/// <summary>
	/// These four options live in localSettings, which reaches the web view only through the local
	/// settings message and is not copied into the peer's settings.
	/// </summary>
	public bool enableSpatialization { get { return this.localSettings.enableSpatialization; } }
	public void SetEnableSpatialization(bool value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetInt("Voice.enableSpatialization", value ? 1 : 0);
		if (localSettings.enableSpatialization == value)
			return;
		localSettings.enableSpatialization = value;
		this.UpdateSettings();
	}

	public string device { get { return this.localSettings.device; } }
	public void SetDevice(string value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetString("Voice.device", value);
		if (localSettings.device == value)
			return;
		localSettings.device = value;
		this.UpdateSettings();
	}

	public bool optimizeForMusic { get { return this.localSettings.optimizeForMusic; } }
	public void SetOptimizeForMusic(bool value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetInt("Voice.optimizeForMusic", value ? 1 : 0);
		if (localSettings.optimizeForMusic == value)
			return;
		localSettings.optimizeForMusic = value;
		this.UpdateSettings();
	}

	public int statusDetailLevel { get { return this.localSettings.statusDetailLevel; } }
	/// <summary>
	/// The integer is stored as given, with no range check.
	/// </summary>
	public void SetStatusDetailLevel(int value, bool saveToPrefs=true)
	{
		if (saveToPrefs)
			PlayerPrefs.SetInt("Voice.statusDetailLevel", value);
		if (localSettings.statusDetailLevel == value)
			return;
		localSettings.statusDetailLevel = value;
		this.UpdateSettings();
	}
}
}
