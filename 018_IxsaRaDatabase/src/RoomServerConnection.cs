using UnityEngine;

using System;
using System.Text;

namespace IxsaRa.Database
{
    /// <summary>
    /// Represents a WebSocket connection to the room server. Be sure to add listeners
    /// before connecting, otherwise you will never receive any messages from the server!
    /// </summary>
    public class RoomServerConnection : AuthorizedWebSocketConnection
    {
        /// <summary>
        /// A message shape of {type, room}; messages without a room are ignored.
        /// </summary>
        [Serializable]
        private class RoomApiMessage
        { 
            public string type;
            public RoomDescription room;
        }

		/// <summary>
		/// Events are raised from Update on the main thread, because WebSocketConnection queues
		/// incoming messages until then.
		/// </summary>
		private event RoomMessageHandler RoomAddedEvent;
        /// <summary>
        /// Adds an event listener to the event that is triggered when a new room is created.
        /// Be sure to add the listeners before connecting to the server, because this event
        /// will also retrigger for all previously existing rooms after the initial connection
        /// setup is completed (for synchronization)
        /// </summary>
        public void AddRoomAddedListener(RoomMessageHandler callback)
        {
            this.RoomAddedEvent += callback;
        }

        /// <summary>
        /// Removes an event listener from the RoomAdded event.
        /// </summary>
        public void RemoveRoomAddedListener(RoomMessageHandler callback)
        {
            this.RoomAddedEvent -= callback;
        }

        private event RoomMessageHandler RoomRemovedEvent;
        /// <summary>
        /// Adds an event listener to the event that is triggered when a room is removed.
        /// Be sure to add the listeners before connecting to the server.
        /// </summary>
        public void AddRoomRemovedListener(RoomMessageHandler callback)
        {
            this.RoomRemovedEvent += callback;
        }


        /// <summary>
        /// Removes an event listener from the RoomRemoved event.
        /// </summary>
        public void RemoveRoomRemovedListener(RoomMessageHandler callback)
        {
            this.RoomRemovedEvent -= callback;
        }


        private event RoomMessageHandler RoomChangedEvent;
        /// <summary>
        /// Adds an event listener to the event that is triggered when a room is changed.
        /// Be sure to add the listeners before connecting to the server.
        /// </summary>
        public void AddRoomChangedListener(RoomMessageHandler callback)
        {
            this.RoomChangedEvent += callback;
        }

        /// <summary>
        /// Removes an event listener from the RoomChanged event.
        /// </summary>
        public void RemoveRoomChangedListener(RoomMessageHandler callback)
        {
            this.RoomChangedEvent -= callback;
        }


        // ---------------------------------------------------------------------

        protected override void Awake()
        {
            base.Awake();
            // Subscribes to OnMessage once in Awake, before any connection can deliver messages.
            this.OnMessage += HandleMessage;
        }


        private void HandleMessage(byte[] bytes)
        {
            string json = System.Text.Encoding.UTF8.GetString(bytes);

            // JsonUtility throws on malformed JSON, and nothing here catches that.
            RoomApiMessage message = JsonUtility.FromJson<RoomApiMessage>(json);
            if (message.room == null)
            {
                if (debug) Debug.Log("ROOM Message, but no room: " + message.type);
                return;
            }


            // With no databaseUser the client version counts as 1, the same default MaybeConnect
            // uses.
            int currentUserVersion = databaseUser?.version ?? 1;

            // A room is skipped if the version lies outside [minVersion, maxVersion]. For example,
            // version 2 with min 3 is skipped; min 0 disables that bound.
            if (message.room.minVersion != 0 && currentUserVersion < message.room.minVersion)
            {
                if (debug) Debug.Log("ROOM Message, version too low: " + message.type);
                return;
            }

            if (message.room.maxVersion != 0 && currentUserVersion > message.room.maxVersion)
            {
                if (debug) Debug.Log("ROOM Message, version too high: " + message.type);
                return;
            }


            switch (message.type)
            {
                case "roomAdded":
                    RoomAddedEvent?.Invoke(message.room);
                    break;

                case "roomRemoved":
                    RoomRemovedEvent?.Invoke(message.room);
                    break;

                case "roomChanged":
                    RoomChangedEvent?.Invoke(message.room);
                    break;

                default:
                    if (debug) Debug.Log("ROOM Message, unknown type: " + message.type);
                    break;
            }
        }



    }
}
