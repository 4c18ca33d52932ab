using System;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Invite = IxsaRa.Core.NetworkNavigationInvitePose;

namespace IxsaRa.Tests.Tools
{
    /// <summary>Navigation invites between two users of the hall: the other user's client (a plain TelneMex
    /// client, one full app per process) sends invites; this app, the invitee, follows or asks first.</summary>
    [Collection("Engine")]
    public sealed class InviteConsentTests : IDisposable
    {
        readonly AppStartHost host = new AppStartHost();
        readonly NetworkConnection other;
        readonly NavigationInviteManager invites;
        readonly Transform platform;

        public InviteConsentTests()
        {
            var s = host.EnterHall();
            other = SceneSessionTests.SecondClient(host, s);
            invites = NavigationInviteManager.instance;
            platform = UserManager.instance.GetLocalUser().GetNavigationPlatform().transform;
        }

        public void Dispose() => host.Dispose();

        /// <summary>An invite as the other user's invite manager makes it, sent from that user's client.</summary>
        Invite Send(Invite.InviteType type, Invite.AcceptanceType acceptance, Vector3 at, string group = "", double ageSeconds = 0)
        {
            var pose = (Invite)NetworkObject.AddNetworkObjectComponent<Invite>(new GameObject("GuestInvite"), NetworkRegistrationMode.FromLocal, PersistenceLevel.Client, "NetworkNavigationInvitePose", other);
            pose.ready.AddListener(() => invites.DeregisterNavigationInvitePose(pose)); // that user's own copy belongs to that user's manager
            pose.SetInvitorName("guest");
            pose.SetCreationTime(DateTime.UtcNow.AddSeconds(-ageSeconds));
            pose.SetNavigationGroup(group);
            pose.SetInviteType(type);
            pose.SetAcceptanceType(acceptance);
            pose.SetTransform(at, Quaternion.identity, Vector3.one);
            return pose;
        }

        bool At(Vector3 p) => Vector3.Distance(p, platform.localPosition) < 1e-3f;

        [Fact]
        public void AConsentInviteAsksTheInviteeAndAcceptingMovesThemToTheInvitedPose()
        {
            Vector3 start = platform.localPosition, target = new Vector3(4, 0, -2);
            Send(Invite.InviteType.ONETIME, Invite.AcceptanceType.CONSENT, target);
            Assert.True(host.Until(() => invites.GetConsentDialogMenu() != null));
            NavigationInviteConsentMenu dialog = invites.GetConsentDialogMenu();
            Assert.Equal("Jump to \n<b> guest </b>", dialog.GetComponentInChildren<TMP_Text>().text);
            Assert.InRange(dialog.GetComponentInChildren<Slider>().maxValue, 25f, 30f); // counts down the invite's lifetime
            host.Until(() => false, 30);
            Assert.True(At(start)); // not moved while unanswered

            dialog.transform.Find("Button_Accept").GetComponent<Button>().onClick.Invoke();
            Assert.Null(invites.GetConsentDialogMenu());
            Assert.True(host.Until(() => At(target)));
        }

        [Fact]
        public void AnEnforcedContinuousInviteIsFollowedWhereverItMovesAndANewerOneIsNot()
        {
            Invite lead = Send(Invite.InviteType.CONTINUOUS, Invite.AcceptanceType.ENFORCE, new Vector3(4, 0, -2), ageSeconds: 60);
            Assert.True(host.Until(() => At(new Vector3(4, 0, -2))));
            Assert.Null(invites.GetConsentDialogMenu());

            Send(Invite.InviteType.CONTINUOUS, Invite.AcceptanceType.ENFORCE, new Vector3(-6, 0, 0)); // the oldest continuous invite leads
            Assert.True(host.Until(() => invites.GetActiveNavigationInvitePoses().Count == 2));
            host.Until(() => false, 30);
            Assert.True(At(new Vector3(4, 0, -2)));

            lead.SetTransform(new Vector3(5, 0, 1), Quaternion.identity, Vector3.one);
            Assert.True(host.Until(() => At(new Vector3(5, 0, 1))));
        }

        [Fact]
        public void ThisUsersContinuousInviteReachesTheOtherUserAndFollowsThisUsersMoves()
        {
            Invite Copy() => Array.Find(UnityEngine.Object.FindObjectsOfType<Invite>(), p => p.connection == other); // on the other user's client
            invites.EnableContinuousInvite(true);
            platform.localPosition = new Vector3(2, 0, 3); // the desktop bindings send the pose under the camera whenever the platform moves
            Assert.True(host.Until(() => Copy() != null && Vector3.Distance(Copy().transform.localPosition, new Vector3(2, 0, 3)) < 1e-3f));
            Invite copy = Copy();
            Assert.Equal("tester", copy.GetInvitorName());
            Assert.Equal(Invite.InviteType.CONTINUOUS, copy.GetInviteType());
            Assert.Equal(Invite.AcceptanceType.CONSENT, copy.GetAcceptanceType());

            platform.localPosition = new Vector3(-1, 0, 5);
            Assert.True(host.Until(() => Vector3.Distance(copy.transform.localPosition, new Vector3(-1, 0, 5)) < 1e-3f));
            invites.EnableContinuousInvite(false); // withdrawn: gone from the room
            Assert.True(host.Until(() => copy == null));
        }

        [Fact]
        public void InvitesOfAnotherGroupOrExpiredAreIgnoredAndAnUnansweredConsentRunsOut()
        {
            UserManager.instance.GetLocalUser().SetNavigationGroup("red");
            Vector3 start = platform.localPosition;
            Send(Invite.InviteType.ONETIME, Invite.AcceptanceType.ENFORCE, new Vector3(4, 0, -2), group: "blue");
            Send(Invite.InviteType.ONETIME, Invite.AcceptanceType.ENFORCE, new Vector3(4, 0, -2), ageSeconds: 31); // expired on arrival
            Send(Invite.InviteType.ONETIME, Invite.AcceptanceType.CONSENT, new Vector3(4, 0, -2), group: "red", ageSeconds: 27);
            Assert.True(host.Until(() => invites.GetConsentDialogMenu() != null)); // arrives after the two before it
            Assert.True(host.Until(() => invites.GetConsentDialogMenu() == null, 400)); // declined by not answering: closed after 3 s
            Assert.True(At(start));
            Assert.Equal(3, invites.GetActiveNavigationInvitePoses().Count); // all listed, none followed

            Send(Invite.InviteType.ONETIME, Invite.AcceptanceType.ENFORCE, new Vector3(-3, 0, 2)); // no group: reaches everyone
            Assert.True(host.Until(() => At(new Vector3(-3, 0, 2))));
        }
    }
}
