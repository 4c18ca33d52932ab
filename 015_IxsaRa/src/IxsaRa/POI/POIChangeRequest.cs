using System.Collections.Generic;

using UnityEngine;

using TelneMex;
using IxsaRa.Core;

namespace IxsaRa.POI
{
    public class POIChangeRequest : TelneMex.NetworkObject
    {
        /// <summary>
        /// Kept in a field so that the last synced command can be applied again when the active POI
        /// changes.
        /// </summary>
        private NetworkProperty<string> p_visibility; /*store the visibility setting to use it later, when available*/

        /// <summary>
        /// create properties:
        /// - poi active on target
        /// - visibility command
        /// - poi-update timestamp
        /// </summary>
        protected override void Awake()
        {
            // The properties are registered before base.Awake, presumably so the base class can
            // see them.
            AddProperty("targetPoiTitle", new NetworkProperty<string>(ApplyTargetPoi));
            AddProperty("visibility", p_visibility = new NetworkProperty<string>(ApplyVisibility));
            AddProperty("lastDBUpdateTimestamp", new NetworkProperty<double>(ApplyPOIUpdateTimestamp));

            base.Awake();
        }

        /// <summary>
        /// invoke visibility-command when a new poi was activated 
        /// </summary>
        protected override void Start()
        {
            base.Start();

            if (!POIManager.instance)
            {
                Debug.LogError("POIChangeRequest: No POI Manager instance found!");
                return;
            }

            // Applies the visibility stored on the active POI again, because changing POI may
            // reset the subgroups.
            POIManager.instance.activePOIChangedEvent.AddListener((POI poi) => ApplyVisibility(p_visibility.Get()));
        }

        /// <summary>
        /// forward poi target-request to local POIManager 
        /// </summary>
        /// <param name="targetPoiTitle"></param>
        protected void ApplyTargetPoi(string targetPoiTitle)
        {
            // test POI manager
            if (POIManager.instance == null)
                return;

            POIManager.instance.SetActivePOIByTitle(targetPoiTitle);
        }

        /// <summary>
        /// saves the last POI config update timestamp in the local POIManager
        /// </summary>
        protected void ApplyPOIUpdateTimestamp(double time)
        {
            // No null check on POIManager here, unlike ApplyTargetPoi.
            POIManager.instance.SetPOIUpdateTimestamp(time);
        }

        /// <summary>
        /// split command-string for force-on or force-off settings
        /// </summary>
        /// <param name="visibilityList"></param>
        protected void ApplyVisibility(string visibilityList)
        {
            if (visibilityList == null)
                return;

            List<string> forceOn = new List<string>();
            List<string> forceOff = new List<string>();

            // Format is comma-separated names with a sign prefix, for example "+Walls,-Roof" gives
            // forceOn [Walls] and forceOff [Roof]; entries without a sign are ignored.
            string[] list = visibilityList.Split(',');
            foreach (string listEntry in list)
            {
                if (listEntry.StartsWith("+"))
                    forceOn.Add(listEntry.Substring(1));
                else if (listEntry.StartsWith("-"))
                    forceOff.Add(listEntry.Substring(1));
            }
            ApplyVisibilitySettings(forceOn, forceOff);
        }

        /// <summary>
        /// change visibility settings in subgroup manager 
        /// </summary>
        /// <param name="forceOnList">make subgroup visible</param>
        /// <param name="forceOffList">make subgroup invisible</param>
        private void ApplyVisibilitySettings(List<string> forceOnList, List<string> forceOffList)
        {
            // Every known subgroup that is not named in the command is reset to Default, so each
            // command replaces the full state rather than adding to it.
            List<string> defaultList = new();
            // set everything left default
            foreach (var element in SubgroupManager.instance.GetSubgroupObjectList())
            {
                if (!forceOnList.Contains(element.subgroupName) && !forceOffList.Contains(element.subgroupName))
                    defaultList.Add(element.subgroupName);
            }

            SetSubgroupVisibilityState(defaultList, IObjectVisualizationManager.Visibility.Default);
            SetSubgroupVisibilityState(forceOnList, IObjectVisualizationManager.Visibility.ForceOn);
            // Runs last, so a name listed as both + and - ends up ForceOff.
            SetSubgroupVisibilityState(forceOffList, IObjectVisualizationManager.Visibility.ForceOff);
        }

        private void SetSubgroupVisibilityState(List<string> list, IObjectVisualizationManager.Visibility visibility)
        {
            foreach (string element in list)
            {
                SubgroupManager.instance.SetSubgroupVisibility(element, visibility);
            }
        }
    }
}
