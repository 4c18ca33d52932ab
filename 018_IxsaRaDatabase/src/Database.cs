using UnityEngine;
using UnityEngine.Networking;

using System;
using System.Collections.Generic;

using IxsaRa.Database;

namespace IxsaRa.Database
{
	public class Database : DatabaseAccess
	{
		
		/// <summary>
		/// Retrieve the list of scene reatures.
		/// The callback function will receive the scene list and an optional error message.
		/// </summary>
		public void GetSceneList(System.Action<SceneList, string> callback)
		{
			// Every scene query carries the client version, so the server can filter the list to
			// this version level.
			AccessGet<SceneList>("/scenes/?version=" + version, callback);
		}

		/// <summary>
		/// Retrieve the list of scene objects for a given scene group.
		/// The callback function will receive the scene list and an optional error message.
		/// </summary>
		public void GetSceneListForGroup(System.Action<SceneList, string> callback, string group)
		{
			// The group is URL-escaped because it goes into the query string; the scene ID and the
			// room name in other paths are not escaped.
			AccessGet<SceneList>("/scenes/?group=" + UnityWebRequest.EscapeURL(group) + "&version=" + version, callback);
		}

		public void GetAllScenesNexusObjectIds(System.Action<StringList, string> callback)
		{
			AccessGet<StringList>("/scenes/nxsids/?version=" + version, callback);
		}

		/// <summary>
		/// Generates a relative URL for media content stored in the data base using the given scene ID.
		/// </summary>
		public string GetSceneRelativeUrl(string scene_uuid, string path)
		{
			// Empty or null paths and absolute URLs (anything containing "://") pass through
			// unchanged; only bare relative paths get the scene prefix.
			if (string.IsNullOrEmpty(path))
				return path;
			else if (path.Contains("://"))
				return path;
			else
				return restApiBase + "/scenes/" + scene_uuid + "/" + path;
		}

		/// <summary>
		/// Returns the path it was given at once, before the upload finishes; the result or error
		/// arrives later through the callback.
		/// </summary>
		public string UploadFile(string restApiPath, byte[] content, System.Action<string, string> callback)
		{
			AccessPost(restApiPath, content, "application/data", callback);
			return restApiPath;
		}

		public void DeleteUserStartPose(string scene_uuid)
		{
			string restApiPath = "/scenes/" + scene_uuid + "/user_start_pose/";
			// Fire-and-forget: a failure is only logged, and the caller gets no notice.
			AccessDelete(restApiPath, (response, error) =>
			{
				if (error != null)
				{
					Debug.Log("Error deleting user start pose: " + error);
				}
			});
		}

		public void GetRoomList(System.Action<List<RoomDescription>, string> callback)
		{
			// The server's list is wrapped in a RoomList object; the callback gets just the inner
			// list, or null on error.
			AccessGet<RoomList>("/rooms/", (response, error) =>
			{
				callback(response?.list, error);
			});
		}

		public void GetRoomDescription(string name, System.Action<RoomDescription, string> callback)
		{
			AccessGet<RoomDescription>("/rooms/" + name + "/", callback);
		}

		/// <summary>
		/// Creates a new room with the specified title and description.
		/// </summary>
		public void CreateRoom(string title, string description, System.Action<RoomDescription, string> callback)
		{
			RoomDescription room = new RoomDescription(title, description);
			// A new room gets minVersion and maxVersion equal to this client's version, so clients
			// on other version levels filter it out.
			room.minVersion = room.maxVersion = version; // only create room on the specified version level by default
			AccessPost<RoomDescription, RoomDescription>("/rooms/create/", room, callback);
		}

		/// <summary>
		/// Updates the room with the given name to have the specified title and description.
		/// </summary>
		public void UpdateRoom(string name, string title, string description, System.Action<RoomDescription, string> callback)
		{
			// Only the title and description are set here; every other field is sent at its
			// default value.
			RoomDescription room = new RoomDescription(title, description);
			AccessPut<RoomDescription, RoomDescription>("/rooms/" + name + "/update/", room, callback);
		}

		public void GetAppRelease(string appName, string platform, System.Action<AppRelease, string> callback)
		{
			AccessGet<AppRelease>("/app_release/" + appName + "/" + platform + "/", callback);
		}

		public void GetUserConfigurationDescription(System.Action<UserConfigurationDescription, string> callback)
		{
			AccessGet<UserConfigurationDescription>("/user/config/", callback);
		}
		
	}

	/// <summary>
	/// Holds the "detail" field of a JSON error body, which handleResponse appends to the error
	/// message.
	/// </summary>
	[System.Serializable]
	public class ErrorDetail
	{
		public string detail;
	}
	

}
