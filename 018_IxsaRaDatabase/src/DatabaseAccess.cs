using UnityEngine;
using UnityEngine.Networking;

using System;
using System.Text;
using System.Collections;
using System.Threading.Tasks;

using IxsaRa.Database;

namespace IxsaRa.Database
{

	/// <summary>
	/// Each public Access method calls its callback exactly once, with either (response, null) or
	/// (null, error). When the user is not logged in it calls back at once and synchronously;
	/// otherwise it calls back later from a coroutine.
	/// </summary>
	public class DatabaseAccess : AuthorizedDatabaseAccess
	{
		//
		// internal access functions used by the concrete databases
		//


		/// <summary>
		/// Start a GET access to the REST API. Path must be relative to the REST API
		/// base URL.
		/// The callback function will receive the JSON string containing the response
		/// from the data base. If anything goes wrong, it will receive a string
		/// containing an error message instead.
		/// </summary>
		public void AccessGet(string path, System.Action<string, string> callback)
		{
			if (!IsLoggedIn())
			{
				callback(null, "Not logged in");
				return;
			}

            // Paths are appended to restApiBase as they are, so they must start with "/".
            string restApiPath = restApiBase + path;
            StartCoroutine(performAccessGet(restApiPath, (string result, string error) =>
            {
                callback(result, error);
            }));
        }

		/// <summary>
		/// Task wrapper: an error becomes an exception whose message has the path appended, for
		/// example "Not logged in /rooms/".
		/// </summary>
		public Task<string> Get(string path)
		{
			TaskCompletionSource <string> tcs = new TaskCompletionSource<string>();
            AccessGet(path, (string result, string error) =>
			{
				if (error != null)
					tcs.SetException(new System.Exception(error + " " + path));
				else
					tcs.SetResult(result);
            });

			return tcs.Task;
        }



        public void AccessGet<T>(string path, System.Action<T, string> callback) where T: class
        {
            AccessGet(path, (string response, string error) =>
            {
                if (error == null)
                {
                    try
                    {
                        // JsonUtility throws ArgumentException on malformed JSON; that is turned
                        // into an error string instead of escaping the callback.
                        T data = JsonUtility.FromJson<T>(response);
                        callback(data, null);
                    }
                    catch (ArgumentException)
                    {
                        callback(null, "Failed to parse response: " + response);
                    }
                }
                else
                    callback(null, error);
            });
        }

        /// <summary>
        /// JsonUtility cannot parse a bare top-level array, so the response is wrapped as {"list":
        /// ...}. T therefore needs a "list" field, like RESTObjectList or ThingList. A parse
        /// failure here is not caught.
        /// </summary>
        public void AccessGetList<T>(string path, System.Action<T, string> callback) where T : class
        {
            AccessGet(path, (string response, string error) =>
            {
                if (error == null)
                {
                    // need to wrap the returned list into a object
                    T data = JsonUtility.FromJson<T>("{ \"list\":" + response + "}");
                    callback(data, null);
                }
                else
                    callback(null, error);
            });
        }


		/// <summary>
		/// Start a PUT access to the REST API. Path must be relative to the REST API
        /// base URL.
		/// The callback function will receive the JSON string containing the response
		/// from the data base. If anything goes wrong, it will receive a string
		/// containing an error message instead.
		/// </summary>
		public void AccessPut(string path, string json, System.Action<string, string> callback)
		{
			if (!IsLoggedIn())
			{
				callback(null, "Not logged in");
				return;
			}

			string restApiPath = restApiBase + path;
            StartCoroutine(performAccessPut(restApiPath, json, (string result, string error) =>
            {
                callback(result, error);
            }));
        }


        public Task<string> Put(string path, string json)
		{
			TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();

			AccessPut(path, json, (string result, string error) =>
			{
				if (error != null)
					tcs.SetException(new System.Exception(error + " " + path));
				else
					tcs.SetResult(result);

			});

            return tcs.Task;
        }



        public void AccessPut<T, U>(string path, T data, System.Action<U, string> callback)
				where U : class
        {
            // The body is serialized with JsonUtility, so only fields that Unity can serialize are
            // sent.
            string json = JsonUtility.ToJson(data);
            AccessPut(path, json, (string response, string error) =>
            {
                if (error == null)
                {
                    // Unlike AccessGet<T>, a parse failure is not caught here and is thrown inside
                    // the callback chain.
                    U data = JsonUtility.FromJson<U>(response);
                    callback(data, error);
                }
                else
                    callback(null, error);
            });
        }


		/// <summary>
		/// Start a POST access to the REST API. Path must be relative to the REST API
        /// base URL.
		/// The callback function will receive the JSON string containing the response
		/// from the data base. If anything goes wrong, it will receive a string
		/// containing an error message instead.
		/// </summary>
		public void AccessPost(string path, string json, System.Action<string, string> callback)
		{
			if (!IsLoggedIn())
			{
				callback(null, "Not logged in");
				return;
			}

			string restApiPath = restApiBase + path;
            StartCoroutine(performAccessPost(restApiPath, json, (string r, string error) =>
            {
                callback(r, error);
            }));
        }


		public Task <string> Post(string path, string json)
		{
			TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();

            AccessPost(path, json, (string result, string error) =>
			{
				if (error != null)
					tcs.SetException(new System.Exception(error + " " + path));
				else
					tcs.SetResult(result);
            });

            return tcs.Task;
        }


        /// <summary>
        /// Pushes raw file content to the REST API. See AccessPost for the rest of the details.
        /// </summary>
        public void AccessPost(string path, byte[] data, string contentType, System.Action<string, string> callback)
        {
            if (!IsLoggedIn())
            {
                callback(null, "Not logged in");
                return;
            }

            string restApiPath = restApiBase + path;
            StartCoroutine(performAccessPostRaw(restApiPath, data, contentType, (string r, string error) =>
            {
                callback(r, error);
            }));
        }



		public void AccessPost<T, U>(string path, T data, System.Action<U, string> callback)
				where U : class
        {
            string json = JsonUtility.ToJson(data);
            AccessPost(path, json, (string response, string error) =>
            {
                if (error == null)
                {
                    U data = JsonUtility.FromJson<U>(response);
                    callback(data, error);
                }
                else
                    callback(null, error);
            });
        }


		/// <summary>
		/// Start a DELETE access to the REST API. Path must be relative to the REST API
		/// base URL.
		/// The callback function will receive the JSON string containing the response
		/// from the data base. If anything goes wrong, it will receive a string
		/// containing an error message instead.
		/// </summary>
		public void AccessDelete(string path, System.Action<string, string> callback)
		{
			if (!IsLoggedIn())
			{
				callback(null, "Not logged in");
				return;
			}

			string restApiPath = restApiBase + path;
            StartCoroutine(performAccessDelete(restApiPath, (string r, string error) =>
            {
                callback(r, error);
            }));
        }

		public Task<string> Delete(string path)
		{
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            AccessDelete(path, (string result, string error) =>
            {
                if (error != null)
                    tcs.SetException(new System.Exception(error + " " + path));
                else
                    tcs.SetResult(result);
            });

            return tcs.Task;
        }


		public string GetBaseUrl()
		{
			return restApiBase;
		}


        /// <summary>
        /// Handle the response of an UnityWebRequest; may invoke a callback
        /// function with the result or an error message.
        /// If no callback is given (null), this function logs an error.
        /// </summary>
        private void handleResponse(UnityWebRequest request, System.Action<string, string> callback = null)
		{
			// Both network failures and HTTP error statuses land here; other results count as
			// success.
			if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
			{
				string error = request.error;
				try
				{
					// The error text is request.error, followed by the server's "detail" field if
					// present, otherwise by the raw body.
					ErrorDetail detail = JsonUtility.FromJson<ErrorDetail>(request.downloadHandler.text);
					if (detail != null && detail.detail != null && detail.detail != string.Empty)
						error += ": " + detail.detail;
					else
						error += ": " + request.downloadHandler.text;

				}
				catch (ArgumentException)
				{
					if (!string.IsNullOrEmpty(request.downloadHandler.text))
						error += ": " + request.downloadHandler.text;
				}

				if (callback != null)
					callback(null, error);
				else
				{
                    // With no callback, the error is only logged, so request.error appears twice
                    // in the log line.
                    Debug.LogError("ERROR: " + request.error + " " + error);
                }
			}
			else
			{
				if (callback != null)
				{
					// On success with no callback, the response is dropped silently.
					callback(request.downloadHandler.text, null);
				}
			}
		}

		private IEnumerator performAccessGet(string restApiPath, System.Action<string, string> callback = null)
		{
			using (UnityWebRequest request = UnityWebRequest.Get(restApiPath))
			{
				// Every request sends the same "Token <accessToken>" authorization header.
				request.SetRequestHeader("Authorization", "Token " + this.accessToken);
				request.downloadHandler = new DownloadHandlerBuffer();

				yield return request.SendWebRequest();

				handleResponse(request, callback);
			}
		}


		private IEnumerator performAccessPut(string restApiPath, string json, System.Action<string, string> callback = null)
		{
			using (UnityWebRequest request = UnityWebRequest.Put(restApiPath, json))
			{
				request.SetRequestHeader("Authorization", "Token " + this.accessToken);
				request.SetRequestHeader("Content-Type", "application/json");
				request.downloadHandler = new DownloadHandlerBuffer();

				yield return request.SendWebRequest();

				handleResponse(request, callback);
			}
		}



		private IEnumerator performAccessPost(string restApiPath, string json, System.Action<string, string> callback = null)
		{
			// A JSON POST is the raw POST with the string encoded as UTF-8 and the content type
			// set to application/json.
			return performAccessPostRaw(restApiPath, Encoding.UTF8.GetBytes(json), "application/json", callback);
		}


        private IEnumerator performAccessPostRaw(string restApiPath, byte[] bodyRaw, string contentType, System.Action<string, string> callback = null)
        {
            // PostWwwForm only creates the request; the upload handler is replaced below so the
            // raw bytes become the body.
            using (UnityWebRequest request = UnityWebRequest.PostWwwForm(restApiPath, string.Empty))
            {
                request.SetRequestHeader("Authorization", "Token " + this.accessToken);

                request.SetRequestHeader("Content-Type", contentType);
				request.uploadHandler = new UploadHandlerRaw(bodyRaw);
				request.downloadHandler = new DownloadHandlerBuffer();

				yield return request.SendWebRequest();

                handleResponse(request, callback);
            }
        }


        private IEnumerator performAccessDelete(string restApiPath, System.Action<string, string> callback = null)
		{
			using (UnityWebRequest request = UnityWebRequest.Delete(restApiPath))
			{
				request.SetRequestHeader("Authorization", "Token " + this.accessToken);
				request.downloadHandler = new DownloadHandlerBuffer();

				yield return request.SendWebRequest();

				handleResponse(request, callback);
			}
		}
		
	}
}
