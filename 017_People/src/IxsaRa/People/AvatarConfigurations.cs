/*
 * Exposes a fixed list of avatar model paths and a default model through a single scene instance.
 * The instance properties read static fields, and their private setters discard any value. Awake
 * keeps the first instance and destroys this component on any later one, leaving that component's
 * game object in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.XR.Hands;

using TelneMex;

namespace IxsaRa.People
{
    public class AvatarConfigurations: MonoBehaviour
    {
        public List<string> availableAvatarConfigurations {
            get {
                return staticAvailableAvatarConfigurations;
            }
            private set {
                // Ignore
            }
        }

        public string defaultAvatarType {
            get {
                return staticDefaultAvatarType;
            }
            private set {
                // Ignore
            }
        }

        public static AvatarConfigurations instance { get; private set; }
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            Debug.Log("AvatarConfigurations Awake - defaultAvatarType: " + defaultAvatarType + " availableAvatarConfigurations: " + availableAvatarConfigurations.Count);

            instance = this;
        }
        
        public void AddAvatarsForGroup(string group)
        {
        }

        /// <summary>
        /// Resource paths of the selectable avatar models. The default is the first entry.
        /// </summary>
        private static List<string> staticAvailableAvatarConfigurations = new List<string> {
            "galdatec/Male",
            "galdatec/Female",
            "galdatec/Tablet",
            "galdatec/Camera",
            "galdatec/Transparent",
        };

        public static string staticDefaultAvatarType = "galdatec/Male";
    }
}
