using UnityEngine;

using System;
using System.Collections.Generic;

namespace IxsaRa.Database
{
    /// <summary>
    /// This recreates the substructure of RoomSerializer.
    /// </summary>
    [System.Serializable]
    public class ClientDesign
    {
        /// <summary>
        /// Top and bottom colours default to dark greys; imageUrl defaults to null.
        /// </summary>
        public string imageUrl = null;
        public Color colorTop = new Color(0.05f, 0.05f, 0.05f, 1);
        public Color colorBottom = new Color(0.15f, 0.15f, 0.15f, 1);
    }

    /// <summary>
    /// This class replicates the layout of the JSON description coming from the server.
    /// It can be parsed using the Unity JSONUtility. The IxsaRaDatabase instance also
    /// provides methods for querying and changing rooms.
    /// 
    /// title is a one-line title of the room
    /// description is best thought of as a longer tag-line
    /// </summary>
    [System.Serializable]
	public class RoomDescription
	{
		

        /// <summary>
        /// JsonUtility does not need this constructor; it only sets title and description for
        /// create and update requests.
        /// </summary>
        public RoomDescription(string t, string d)
        {
            title = t;
            description = d;
        }

        public string id;
        public string name;
        public string title;
        public bool open;
        public string url;
        public string description;
        public string group;
        public int numUsers;
        public string sceneId;
        public string teaserImageUrl;
        /// <summary>
        /// In RoomServerConnection, zero for minVersion or maxVersion means no bound on that side.
        /// </summary>
        public int minVersion;
        public int maxVersion;
        public string appConstraint;
        public ClientDesign clientDesign;
        public string context;
        public string previewImagePath;
        public string initials;
        public override string ToString()
        {
            return name + " [" + id + "] (" + numUsers + " users, scene " + sceneId + ")";
        }

    }

	[System.Serializable]
	public class RoomList
	{
		public List<RoomDescription> list;
	}

}
