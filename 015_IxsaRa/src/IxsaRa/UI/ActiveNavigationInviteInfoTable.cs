/*
 * Fills a string-list view with one row per active navigation invite, on the client that holds the
 * lock on this object. Start waits for the hierarchy object's registered event before running
 * Init. Init then subscribes to invite register and deregister events and to the change event of
 * every current invite. Each of these rebuilds the whole list from NavigationInviteManager.
 */
using System.Collections.Generic;
using UnityEngine;
using TelneMex;
using IxsaRa.Core;

namespace IxsaRa.UI
{
    public class ActiveNavigationInviteInfoTable : MonoBehaviour
    {
        StringListUIListView activeNavigationList;

        NetworkHierarchyObject networkHierarchyObject;

        void Start()
        {
            networkHierarchyObject = this.transform.GetComponent<NetworkHierarchyObject>();
            networkHierarchyObject.registered.AddListener(Init);
        }

        void Init()
        {
            // Subscriptions and the list view lookup happen only if this client holds the lock
            // when registration fires; otherwise the table never updates.
            if(networkHierarchyObject.IsLockedByMe())
            {
                activeNavigationList = this.transform.GetComponentInChildren<StringListUIListView>();
                NavigationInviteManager.instance.registerNavigationInvitePoseEvent.AddListener(OnRegisterNavigationInvitePoseEvent);
                NavigationInviteManager.instance.deregisterNavigationInvitePoseEvent.AddListener(OnDeregisterNavigationInvitePoseEvent);
                UpdateList();

                // Invites that already exist get a change listener here; ones that arrive later
                // get theirs in OnRegisterNavigationInvitePoseEvent.
                foreach (NetworkNavigationInvitePose invite in NavigationInviteManager.instance.GetActiveNavigationInvitePoses())
                {
                    invite.propertiesHaveChangedEvent.AddListener(UpdateList);
                }
            }
        }

        void Update()
        {
            
        }

        void OnRegisterNavigationInvitePoseEvent(NetworkNavigationInvitePose pose)
        {
            if (networkHierarchyObject.IsLockedByMe())
            {
                UpdateList();
                pose.propertiesHaveChangedEvent.AddListener(UpdateList);
            }
        }

        void OnDeregisterNavigationInvitePoseEvent(NetworkNavigationInvitePose pose)
        {
            if (networkHierarchyObject.IsLockedByMe())
            {
                UpdateList();
                pose.propertiesHaveChangedEvent.RemoveListener(UpdateList);
            }
        }

        void UpdateList()
        {            
            // activeNavigationList is set only in Init under this same lock check, so the guard
            // also keeps the call below away from an unset field.
            if (networkHierarchyObject.IsLockedByMe())
            {
                 // With no active invites, an empty list is passed on and the view is cleared.
                 List<List<string>> entries = new List<List<string>>();

                foreach (NetworkNavigationInvitePose invite in NavigationInviteManager.instance.GetActiveNavigationInvitePoses())
                {
                    entries.Add(ConvertToListEntry(invite));
                }
                activeNavigationList.SetEntries(entries);
            }
        }

        /// <summary>
        /// Builds four columns: invitor name, invite type, acceptance type and navigation group,
        /// with the enum names lowercased, so CONTINUOUS becomes "continuous"; a null group gives
        /// an empty cell.
        /// </summary>
        List<string> ConvertToListEntry(NetworkNavigationInvitePose pose)
        {
            List<string> list = new List<string>();

            list.Add(pose.GetInvitorName());
            list.Add(pose.GetInviteType().ToString().ToLower());       
            list.Add(pose.GetAcceptanceType().ToString().ToLower());
            list.Add(pose.GetNavigationGroup() != null ? pose.GetNavigationGroup().ToString().ToLower() : "");

            return list;
        }
    }
}
