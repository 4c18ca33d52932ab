using System.Collections.Generic;

using UnityEngine;

using IxsaRa.Core;
namespace IxsaRa.UI
{
    /// <summary>
    /// creates and updates the UI part that lists the subgroups, their state and a button to toggle it on or off
    /// manipulation: only mp
    /// </summary>
    public class ActiveSubgroupsInfoTable : MonoBehaviour
    {
        /// <summary>
        /// Set in Start from a component on the same GameObject; Init and UpdateListView assume it
        /// exists.
        /// </summary>
        private StringListUIListView subgroupsListView;

        private void Start()
        {
            subgroupsListView = GetComponent<StringListUIListView>();
            // Init waits for the network registration, because the lock check it makes cannot
            // answer before then.
            subgroupsListView.registered.AddListener(Init);
        }

        private void Init()
        {
            // Only the lock holder subscribes and writes entries, so a single client fills the
            // shared list.
            if (subgroupsListView.IsLockedByMe())
            {
                UpdateListView();
                // Rebuilds the whole table on every subgroup change, so rows always mirror
                // SubgroupManager.
                SubgroupManager.instance.subgroupStateHasChangedEvent.AddListener(UpdateListView);
            }
        }

        /// <summary>
        /// update the stringListView with the current subgroup states
        /// </summary>
        private void UpdateListView()
        {
            // Checked again here because the lock can move after the listener was added.
            if (subgroupsListView.IsLockedByMe())
            {
                List<List<string>> entryList = new();
                foreach (var sgo in SubgroupManager.instance.GetSubgroupObjectList())
                {
                    entryList.Add(ConvertToListEntry(sgo));
                }
                subgroupsListView.SetEntries(entryList);
            }
        }

        /// <summary>
        /// converts internal SubgroupObject to list entry: (subgroup name, isDefaultState, isForceOn, isForceOff)
        /// </summary>
        /// <param name="sgo">this subgroup object will be converted to a list</param>
        /// <returns>(subgroup name, isDefaultState, isForceOn, isForceOff)</returns>
        private List<string> ConvertToListEntry(SubgroupManager.SubgroupObject sgo)
        {
            // Exactly one of the three flag columns is "true", matching the row's three toggles.
            if (sgo.visibility == IObjectVisualizationManager.Visibility.Default)
                return new List<string> { sgo.subgroupName, "true", "false", "false" };
            else if (sgo.visibility == IObjectVisualizationManager.Visibility.ForceOn)
                return new List<string> { sgo.subgroupName, "false", "true", "false" };
            else if (sgo.visibility == IObjectVisualizationManager.Visibility.ForceOff)
                return new List<string> { sgo.subgroupName, "false", "false", "true" };
            else /*should not reach this*/
                return new List<string> { sgo.subgroupName, "true", "false", "false" };
        }
    }
}
