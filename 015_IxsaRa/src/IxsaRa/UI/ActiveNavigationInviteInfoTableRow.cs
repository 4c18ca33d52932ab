/*
 * One table row that shows an invite's invitor, runtime, acceptance type and navigation group in
 * four TMP_Text fields. SetNavigationInvitePose fills all four and subscribes to the invite's
 * change event, which refreshes only the acceptance type. For one-time invites, Update rewrites
 * the runtime cell every frame with the remaining lifetime.
 */
using UnityEngine;
using TMPro;
using IxsaRa.Core;

namespace IxsaRa.UI
{
    public class ActiveNavigationInviteInfoTableRow : MonoBehaviour
    {
        public TMP_Text text_Invitor;
        public TMP_Text text_Runtime;
        public TMP_Text text_AcceptanceType;
        public TMP_Text text_NavigationGroup;

        NetworkNavigationInvitePose navigationInvitePose = null;

        public void SetNavigationInvitePose(NetworkNavigationInvitePose navigationInvite)
        {
            this.navigationInvitePose = navigationInvite;
            // Only the acceptance type is refreshed on changes; invitor, invite type and group
            // stay as first shown.
            this.navigationInvitePose.propertiesHaveChangedEvent.AddListener(OnAcceptanceTypeHasChangedEvent);

            SetInvitor(navigationInvite.GetInvitorName());

            // Invite types other than CONTINUOUS and ONE_TIME leave the runtime text unchanged.
            if (navigationInvitePose.GetInviteType() == NetworkNavigationInvitePose.InviteType.CONTINUOUS)
            {
                SetRuntime("continuous");
            } else if (navigationInvitePose.GetInviteType() == NetworkNavigationInvitePose.InviteType.ONE_TIME)
            {
                SetRuntime("onetime");
            }

            UpdateAcceptanceTriggerType();

            SetNavigationGroup(navigationInvite.GetNavigationGroup());
        }

        /// <summary>
        /// Runs every frame; for a ONE_TIME invite this overwrites the "onetime" label, so a
        /// remaining lifetime of 5 shows as "5 sec".
        /// </summary>
        void Update()
        {
            if (navigationInvitePose != null && navigationInvitePose.GetInviteType() == NetworkNavigationInvitePose.InviteType.ONE_TIME)
            {
                SetRuntime(navigationInvitePose.GetRemainingLivetime().ToString() + " sec");
            }
        }

        public NetworkNavigationInvitePose GetNavigationInvitePose()
        {
            return this.navigationInvitePose;
        }

        void SetInvitor(string value)
        {
            this.text_Invitor.text = value;
        }

        void SetRuntime(string value)
        {
            this.text_Runtime.text = value;
        }

        void SetAcceptanceType(string value)
        {
            this.text_AcceptanceType.text = value;
        }

        void SetNavigationGroup(string value)
        {
            this.text_NavigationGroup.text = value;
        }

        /// <summary>
        /// Acceptance types other than ENFORCE and CONSENT leave the previous text in place.
        /// </summary>
        void UpdateAcceptanceTriggerType()
        {
            if (navigationInvitePose.GetAcceptanceType() == NetworkNavigationInvitePose.AcceptanceType.ENFORCE)
            {
                SetAcceptanceType("enforce");
            } else if (navigationInvitePose.GetAcceptanceType() == NetworkNavigationInvitePose.AcceptanceType.CONSENT)
            {
                SetAcceptanceType("consent");
            }
        }

        void OnAcceptanceTypeHasChangedEvent()
        {
            UpdateAcceptanceTriggerType();
        }
    }
}
