using UnityEngine;

namespace TelneMex
{
/// <summary>
/// The Peer of a user with voice chat. The local user's AudioPeer publishes the voice settings and
/// voice activity; a remote user's AudioPeer asks the web page for a WebRTC connection to that user,
/// passes the page's signalling messages over the room server and ends the connection when it goes.
/// </summary>
public class AudioPeer : Peer
{
	public NetworkProperty<AudioSettings> settings;
	public NetworkProperty<bool> audioActivity;
	/// <summary>
	/// Set in the scene/prefab; handed to the page for each connection to a remote user.
	/// </summary>
	public RTCConfiguration rtcConfiguration = new RTCConfiguration();

	private int voicePeerId = 0;

	protected override void Awake()
	{
		settings = new NetworkProperty<AudioSettings>(OnSettingsReceived, new AudioSettings());
		AddProperty("audioSettings", settings);
		audioActivity = new NetworkProperty<bool>((bool active) => { }, false);
		AddProperty("audioActivity", audioActivity);
		base.Awake();
	}

	/// <summary>
	/// Called once this peer knows its client id.
	/// </summary>
	protected override void StartNegotiations()
	{
		if (IsOwnedByMe())
		{
			VoiceManager.instance.SetLocalPeer(this);
			return;
		}
		if (voicePeerId != 0)
		{
			VoiceManager.instance.RemovePeer(voicePeerId);
		}
		voicePeerId = clientId.Get();
		VoiceManager.instance.AddPeer(this, voicePeerId, connection.GetId(), rtcConfiguration);
		VoiceManager.instance.UpdatePeerAudioSettings(voicePeerId, settings.Get());
	}

	private void OnSettingsReceived(AudioSettings received)
	{
		if (voicePeerId != 0 && !IsOwnedByMe())
		{
			VoiceManager.instance.UpdatePeerAudioSettings(voicePeerId, received);
		}
	}

	/// <summary>
	/// A signalling message from this remote user goes to the page's connection for this user.
	/// </summary>
	public override void HandleMessage(string message)
	{
		VoiceManager.instance.HandlePeerMessage(clientId.Get(), message, true);
	}

	protected override void OnDestroy()
	{
		if (voicePeerId != 0)
		{
			VoiceManager voiceManager = FindFirstObjectByType<VoiceManager>();
			if (voiceManager != null)
			{
				voiceManager.RemovePeer(voicePeerId);
			}
			voicePeerId = 0;
		}
		base.OnDestroy();
	}
}
}
