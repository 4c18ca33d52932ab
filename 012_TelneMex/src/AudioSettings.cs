using System;

namespace TelneMex
{
/// <summary>
/// A user's voice settings as every participant sees them (sent with the user's AudioPeer and passed
/// to the web page). Groups are names: a muted group is not heard, a speak group limits who hears us.
/// </summary>
[Serializable]
public class AudioSettings
{
	public bool enable = true;
	public bool mute = false;
	public bool temporaryMute = false;
	public string muteGroup = "";
	public string speakGroup = "";
	public bool spatial = true;

	public AudioSettings()
	{
	}

	public AudioSettings(AudioSettings other)
	{
		enable = other.enable;
		mute = other.mute;
		temporaryMute = other.temporaryMute;
		muteGroup = other.muteGroup;
		speakGroup = other.speakGroup;
		spatial = other.spatial;
	}
}

/// <summary>
/// Settings that only concern this device (never sent to other users).
/// </summary>
[Serializable]
public class LocalAudioSettings
{
	public bool enableSpatialization = true;
	public string device = "default";
	public bool optimizeForMusic = false;
	public int statusDetailLevel = 0;
}

/// <summary>
/// A microphone as the web page reports it.
/// </summary>
[Serializable]
public class AudioInputDevice
{
	public string name;
}

/// <summary>
/// WebRTC settings handed to the page with each addPeer: the ICE (STUN/TURN) servers to use.
/// </summary>
[Serializable]
public class RTCConfiguration
{
	public RTCIceServer[] iceServers = new RTCIceServer[0];
}

[Serializable]
public class RTCIceServer
{
	public string[] urls;
	public string username;
	public string credential;
}
}
