/*
 * Opens the room WebSocket when the linked authorization component reports a login, and closes it
 * on logout or when this component is disabled. The address is built from that component's REST
 * base URL, access token and version, then handed to the base class Connect.
 */
using UnityEngine;

using System;
using HybridWebSocket;

namespace IxsaRa.Database
{
    public delegate void RoomMessageHandler(RoomDescription room);

    public class AuthorizedWebSocketConnection : WebSocketConnection
	{
        public AuthorizedDatabaseAccess databaseUser;

        protected virtual void Awake()
        {
            // Falls back to a sibling component when none is assigned; without one no listeners
            // are registered, and MaybeConnect returns at once.
            if (databaseUser == null)
                databaseUser = GetComponent<AuthorizedDatabaseAccess>();

            if (databaseUser != null)
            {
                databaseUser.AddAuthorizedListener(MaybeConnect);
                databaseUser.AddDeauthorizedListener(Disconnect);
            }
        }

        private void MaybeConnect()
        {
            if (databaseUser == null)
                return;

            // A login callback and OnEnable can both arrive, so a connect starts only while logged
            // in, active, and neither connecting nor connected.
            if (databaseUser.IsLoggedIn() && this.gameObject.activeSelf && !this.connecting && !this.connected)
            {
                var databaseUri = new Uri(databaseUser?.restApiBase);

                // An https base maps to wss and anything else to ws; only scheme and authority are
                // kept, so any path in the base is replaced by /ws/rooms/.
                string scheme = databaseUri.Scheme == "https" ? "wss" : "ws";
				string authority = databaseUri.Authority;
				string path = "/ws/rooms/";
                string query = "token=" + databaseUser?.GetAccessToken();

                // Version 1 is the default and is left out of the query; version 3, for example,
                // appends &version=3.
                int version = databaseUser?.version ?? 1;
                if (version != 1)
                    query += "&version=" + version;

                serverAddress = scheme + "://" + authority + path + "?" + query;
				Connect();
            }
        }

        private void OnEnable()
        {
            MaybeConnect();
        }

        private void OnDisable()
        {
            Disconnect();
        }
    }
}
