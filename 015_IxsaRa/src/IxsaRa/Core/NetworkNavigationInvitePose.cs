using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;
using IxsaRa.Navigation;

namespace IxsaRa.Core
{
    /// <summary>
    /// A navigation invite shared with the room: the pose other users are invited to, who sent it,
    /// to which navigation group, when, whether it is one-time or continuous and whether it must be
    /// accepted (consent) or is applied directly (enforce). It registers with the invite manager once
    /// networked and leaves it when destroyed. One-time invites expire after their lifetime.
    /// Another user's invite is followed by the invited user's client (see Received).
    /// </summary>
    public class NetworkNavigationInvitePose : NetworkObject
    {
        public enum AcceptanceType { CONSENT, ENFORCE }
        public enum InviteType { ONETIME, CONTINUOUS, ONE_TIME = ONETIME }

        /// <summary>Seconds a one-time invite stays valid after its creation.</summary>
        public float onetimeInviteLifetime = 30f;

        public UnityEvent propertiesHaveChangedEvent = new UnityEvent();

        private NetworkProperty<string> invitorName;
        private NetworkProperty<string> navigationGroup;
        private NetworkProperty<string> creationTime;
        private NetworkProperty<int> inviteType;
        private NetworkProperty<int> acceptanceType;
        private NetworkProperty<Vector3> position;
        private NetworkProperty<Quaternion> rotation;
        private NetworkProperty<Vector3> scale;
        private bool visualizationEnabled;
        private bool answered; // a one-time invite is followed once, a consent asked once

        protected override void Awake()
        {
            invitorName = new NetworkProperty<string>(_ => Changed(), "");
            AddProperty("invitorName", invitorName);
            navigationGroup = new NetworkProperty<string>(_ => Changed(), "");
            AddProperty("navigationGroup", navigationGroup);
            creationTime = new NetworkProperty<string>(_ => Changed(), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            AddProperty("creationTime", creationTime);
            inviteType = new NetworkProperty<int>(_ => Changed(), (int)InviteType.ONETIME);
            AddProperty("inviteType", inviteType);
            acceptanceType = new NetworkProperty<int>(_ => Changed(), (int)AcceptanceType.CONSENT);
            AddProperty("acceptanceType", acceptanceType);
            position = new NetworkProperty<Vector3>(p => { transform.localPosition = p; Received(); }, Vector3.zero);
            AddProperty("position", position);
            rotation = new NetworkProperty<Quaternion>(r => { transform.localRotation = r; Received(); }, Quaternion.identity);
            AddProperty("rotation", rotation);
            scale = new NetworkProperty<Vector3>(s => { transform.localScale = s; Received(); }, Vector3.one);
            AddProperty("scale", scale);

            ready.AddListener(() =>
            {
                if (NavigationInviteManager.instance != null)
                {
                    NavigationInviteManager.instance.RegisterNavigationInvitePose(this);
                }
                Received();
            });
            base.Awake();
        }

        protected override void OnDestroy()
        {
            if (NavigationInviteManager.instance != null)
            {
                NavigationInviteManager.instance.DeregisterNavigationInvitePose(this);
            }
            base.OnDestroy(); // leaves the room (the other users' copies go too)
        }

        private void Changed()
        {
            propertiesHaveChangedEvent.Invoke();
            Received();
        }

        /// <summary>
        /// What the invited user's client does with another user's invite once it is networked and on
        /// each change: only invites the local user's navigation group can reach count; a one-time
        /// invite only while alive and only once, a continuous one only while it is the oldest
        /// continuous invite. ENFORCE moves the user to the pose at once (a continuous one on every
        /// move of its pose); CONSENT opens the consent dialog once, whose accept moves the user.
        /// </summary>
        private void Received()
        {
            NavigationInviteManager manager = NavigationInviteManager.instance;
            if (manager == null || !IsReady() || IsOwnedByMe() || UserManager.instance == null)
            {
                return;
            }
            List<NetworkNavigationInvitePose> reachable = manager.GetValidatedNavigationInvitePoseList(UserManager.instance.GetLocalUser().GetNavigationGroup());
            if (!reachable.Contains(this))
            {
                return;
            }
            if (GetInviteType() == InviteType.ONETIME ? answered || GetRemainingLivetime() <= 0f : !manager.IsFirstContinuousInviteInstance(this, reachable))
            {
                return;
            }
            if (GetAcceptanceType() == AcceptanceType.ENFORCE)
            {
                answered = true;
                ExecuteInviteTeleport();
            }
            else if (!answered)
            {
                answered = true;
                manager.OpenConsentDialog(this, GetInvitorName());
            }
        }

        private void SetShared<T>(NetworkProperty<T> property, T value)
        {
            if (!IsOwnedByMe())
            {
                TakeOwnership();
            }
            property.Set(value);
        }

        /// <summary>Shows or hides the pose's own marker (its renderers); local only.</summary>
        public void SetEnableVisualization(bool flag)
        {
            visualizationEnabled = flag;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = flag;
            }
        }

        public bool GetEnableVisualization() => visualizationEnabled;

        public void SetInvitorName(string name) => SetShared(invitorName, name ?? "");
        public string GetInvitorName() => invitorName.Get();

        public void SetNavigationGroup(string group) => SetShared(navigationGroup, group ?? "");
        public string GetNavigationGroup() => navigationGroup.Get();

        public void SetCreationTime(DateTime utc) => SetShared(creationTime, utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        public DateTime GetCreationTime() => DateTime.Parse(creationTime.Get(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        public void SetInviteType(InviteType type) => SetShared(inviteType, (int)type);
        public InviteType GetInviteType() => (InviteType)inviteType.Get();

        public void SetAcceptanceType(AcceptanceType type) => SetShared(acceptanceType, (int)type);
        public AcceptanceType GetAcceptanceType() => (AcceptanceType)acceptanceType.Get();

        /// <summary>Sets the invited pose (relative to the invite manager the pose hangs under).</summary>
        public void SetTransform(Vector3 pos, Quaternion rot, Vector3 scl)
        {
            SetShared(position, pos);
            SetShared(rotation, rot);
            SetShared(scale, scl);
        }

        /// <summary>Seconds left for a one-time invite (0 once expired); continuous invites do not expire.</summary>
        public float GetRemainingLivetime()
        {
            if (GetInviteType() == InviteType.CONTINUOUS)
            {
                return float.PositiveInfinity;
            }
            float age = (float)(DateTime.UtcNow - GetCreationTime()).TotalSeconds;
            return Mathf.Max(0f, onetimeInviteLifetime - age);
        }

        /// <summary>Moves the local user's navigation platform to the invited pose.</summary>
        public void ExecuteInviteTeleport()
        {
            NavigationInviteManager.instance.ExecuteTransition(position.Get(), rotation.Get(), scale.Get(),
                NavigationPlatform.TransitionType.INTERPOLATION, NavigationPlatform.ReferenceMode.PLATFORM);
        }
    }
}
