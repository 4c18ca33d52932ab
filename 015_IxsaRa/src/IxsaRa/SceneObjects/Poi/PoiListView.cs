/*
 * Shows the POIs registered with PoiManager as a list. Entries are filled on Awake and refilled
 * whenever the index changes. Activating an entry sets that POI's networked active flag to true.
 */
using TelneMex;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.UI;

namespace IxsaRa.SceneObjects.Poi
{
    public class PoiListEntry : DataTargetListEntry<Poi>
    {
    }

    public class PoiListView : UIListView<Poi>
    {

        protected override void Awake()
        {
            base.Awake();

            ApplyPoiList(PoiManager.instance.GetList());

            PoiManager.instance.OnIndexChanged.AddListener(ApplyPoiList);

            OnEntrySelected.AddListener(poi => Debug.Log("POI selected: " + poi));
            OnEntryActivated.AddListener(poi =>
            {
                Debug.Log("POI activated: " + poi);
                poi.active.Set(true);
            });
        }

        /// <summary>
        /// Copies the list, because PoiManager passes its own live list, which later register and
        /// unregister calls change in place.
        /// </summary>
        void ApplyPoiList(List<Poi> list)
        {
            // Construct entries representing all POIs
            base.ApplyEntries(new List<Poi>(list));

            Debug.Log("POI List entries updated: " + entries.Get().Count);
        }
    }

}
