/*
 * Displays one subgroup row with three toggles that select Default, ForceOn or ForceOff for the
 * subgroup whose name is in text_Subgroup. Reading and writing SubgroupManager happens only when
 * the parent NetworkObject is owned by the local user. Once that object reports ready, the row
 * switches on the toggle that matches the subgroup's current visibility.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using IxsaRa.Core;

namespace IxsaRa.UI
{
    public class ActiveSubgroupsInfoTableRow : MonoBehaviour
    {
        public TMP_Text text_Subgroup;

        // visibility toggle group
        public Toggle toggle_Default;
        public Toggle toggle_ForceOn;
        public Toggle toggle_ForceOff;

        private TelneMex.NetworkObject uiListView;

        public void Awake()
        {
            // The new bool is discarded, so each listener sets its own visibility whenever its
            // toggle changes, whether switched on or off.
            toggle_Default.onValueChanged.AddListener((_) => SubgroupVisibilityOnValueChangedEvent(IObjectVisualizationManager.Visibility.Default));
            toggle_ForceOn.onValueChanged.AddListener((_) => SubgroupVisibilityOnValueChangedEvent(IObjectVisualizationManager.Visibility.ForceOn));
            toggle_ForceOff.onValueChanged.AddListener((_) => SubgroupVisibilityOnValueChangedEvent(IObjectVisualizationManager.Visibility.ForceOff));

            // Uses the nearest NetworkObject in the parents. If none is found, initial values are
            // never applied.
            uiListView = GetComponentInParent<TelneMex.NetworkObject>();
            if (uiListView != null)
                uiListView.WhenReady(ApplyInitialValues);
        }

        private void ApplyInitialValues()
        {
            // Non-owners skip reading the subgroup state, so their toggles keep their defaults.
            if (!uiListView.IsOwnedByMe())
                return;

            // The subgroup is looked up by its displayed name. A null result leaves every toggle
            // as it is.
            var visibility = SubgroupManager.instance.GetSubgroupVisibility(text_Subgroup.text);
            if(visibility != null)
            {
                if (visibility == IObjectVisualizationManager.Visibility.Default)
                    toggle_Default.isOn = true;
                else if (visibility == IObjectVisualizationManager.Visibility.ForceOn)
                    toggle_ForceOn.isOn = true;
                else if (visibility == IObjectVisualizationManager.Visibility.ForceOff)
                    toggle_ForceOff.isOn = true;
            }
        }

        /// <summary>
        /// Update visibility of subgroup if subgroup-status was changed in a toggle corresponding to his row
        /// </summary>
        private void SubgroupVisibilityOnValueChangedEvent(IObjectVisualizationManager.Visibility visibility)
        {
            // Only the owner forwards toggle changes, so a non-owner's toggle events do not change
            // subgroup visibility.
            if (!uiListView.IsOwnedByMe())
                return;

            SubgroupManager.instance.SetSubgroupVisibility(text_Subgroup.text, visibility);
        }
    }
}
