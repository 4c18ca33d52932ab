/*
 * Serializable scene name, id and preview image path; it prints as its name.
 */
using UnityEngine;

using System;

namespace IxsaRa.Database
{
    [System.Serializable]
    public class SceneReference
    {
        public string name;

        public string id;

        public string previewImagePath;

		public override string ToString()
		{
			return name;
		}

    }
}
