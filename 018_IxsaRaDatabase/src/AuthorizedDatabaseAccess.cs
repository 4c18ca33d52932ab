using UnityEngine;
using UnityEngine.Networking;

using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace IxsaRa.Database
{
	/// <summary>
	/// The signed-in user as the backend describes it.
	/// </summary>
	[System.Serializable]
	public class UserData
	{
		public string username;
		public string envName;
		public string envColor;
		public List<string> groups = new List<string>();
		public RoomDescription autostartRoom;
	}

	/// <summary>
	/// Sign-in against the REST API: holds the access token that DatabaseAccess sends as
	/// "Authorization: Token ..." and tells listeners when the user becomes (de)authorized.
	/// Each Login, LoginWithToken and Logout calls its callback exactly once with (true, null)
	/// or (false, error).
	/// </summary>
	public class AuthorizedDatabaseAccess : MonoBehaviour
	{
		public string restApiBase = "http://127.0.0.1:8000";

		/// <summary>
		/// Client version level; scene and room queries are filtered by it.
		/// </summary>
		public int version = 1;

		[NonSerialized]
		public string accessToken;

		[NonSerialized]
		public UserData userData;

		private event System.Action AuthorizedEvent;
		private event System.Action DeauthorizedEvent;

		[System.Serializable]
		private class LoginRequest
		{
			public string email;
			public string password;
		}

		[System.Serializable]
		private class LoginResponse
		{
			public string token;
			public UserData user;
		}

		public void AddAuthorizedListener(System.Action callback)
		{
			AuthorizedEvent += callback;
		}

		public void AddDeauthorizedListener(System.Action callback)
		{
			DeauthorizedEvent += callback;
		}

		public bool IsLoggedIn()
		{
			return !string.IsNullOrEmpty(accessToken);
		}

		public string GetAccessToken()
		{
			return accessToken;
		}

		/// <summary>
		/// The value of the Authorization header, for other components that fetch protected URLs.
		/// </summary>
		public string GetAuthString()
		{
			return "Token " + accessToken;
		}

		public void Login(string email, string password, System.Action<bool, string> callback)
		{
			LoginRequest request = new LoginRequest { email = email, password = password };
			StartCoroutine(Send("POST", "/auth/login/", JsonUtility.ToJson(request), null, (string response, string error) =>
			{
				LoginResponse login = error == null ? ParseOrNull<LoginResponse>(response) : null;
				if (login == null || string.IsNullOrEmpty(login.token))
				{
					callback(false, error ?? "Invalid login response");
					return;
				}
				Authorize(login.token, login.user);
				callback(true, null);
			}));
		}

		public void LoginWithToken(string token, System.Action<bool, string> callback)
		{
			StartCoroutine(Send("GET", "/auth/user/", null, token, (string response, string error) =>
			{
				UserData user = error == null ? ParseOrNull<UserData>(response) : null;
				if (user == null)
				{
					callback(false, error ?? "Invalid user response");
					return;
				}
				Authorize(token, user);
				callback(true, null);
			}));
		}

		public void Logout(System.Action<bool, string> callback)
		{
			if (!IsLoggedIn())
			{
				callback(false, "Not logged in");
				return;
			}

			StartCoroutine(Send("POST", "/auth/logout/", "{}", accessToken, (string response, string error) =>
			{
				if (error != null)
				{
					callback(false, error);
					return;
				}
				accessToken = null;
				userData = null;
				DeauthorizedEvent?.Invoke();
				callback(true, null);
			}));
		}

		private void Authorize(string token, UserData user)
		{
			accessToken = token;
			userData = user ?? new UserData();
			AuthorizedEvent?.Invoke();
		}

		private static T ParseOrNull<T>(string json) where T : class
		{
			try
			{
				return JsonUtility.FromJson<T>(json);
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		private IEnumerator Send(string method, string path, string json, string token, System.Action<string, string> callback)
		{
			using (UnityWebRequest request = new UnityWebRequest(restApiBase + path, method))
			{
				if (token != null)
					request.SetRequestHeader("Authorization", "Token " + token);
				if (json != null)
				{
					request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
					request.SetRequestHeader("Content-Type", "application/json");
				}
				request.downloadHandler = new DownloadHandlerBuffer();

				yield return request.SendWebRequest();

				if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
				{
					// Same error text as DatabaseAccess: request.error followed by the server's "detail".
					ErrorDetail detail = ParseOrNull<ErrorDetail>(request.downloadHandler.text);
					string error = request.error;
					if (detail != null && !string.IsNullOrEmpty(detail.detail))
						error += ": " + detail.detail;
					callback(null, error);
				}
				else
					callback(request.downloadHandler.text, null);
			}
		}
	}
}
