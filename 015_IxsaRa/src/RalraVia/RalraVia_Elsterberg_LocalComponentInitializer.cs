/*
 * Gives every avatar a networked docking slot on its headwear slot and lets a fixed set of named
 * fixtures dock to it. Awake handles avatars already present and subscribes to the avatar-added
 * event for later ones; in both paths the setup runs again on each avatarChangedEvent of that
 * avatar. The slot is created with default registration and persistence, parented to the headwear
 * GameObject, and reset when the avatar geometry is destroyed. Each named fixture's DragHandle is
 * then given the avatar's client id, deferred to sceneInitDoneEvent while scene initialisation is
 * in progress.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.People;
using TelneMex;
using Avatar = IxsaRa.People.Avatar;

namespace RalraVia {
    public class RalraVia_Elsterberg_LocalComponentInitializer : MonoBehaviour
    {
        /// <summary>
        /// Names passed to Fixture.Reference; each matching fixture that has a DragHandle gets
        /// every avatar's slot added.
        /// </summary>
        private List<string> headwearObjects = new List<string>() {"Ritterhelm","Krone","Hut","Haube","Mask_Nix","Mask_Wasserfrau" };

        void Awake()
        {
            List<GameObject> results = AvatarManager.instance.GetAllAvatars();
            foreach (GameObject go in results)
            {
                Avatar _avatar = go.GetComponent<Avatar>();
                if (_avatar != null)
                {
                    InitDockingSlotHelperForHeadwear(_avatar);
                    // Each avatar change repeats the whole setup, calling InitNetworkDockingSlot
                    // again with the same slot names and linking the fixtures again.
                    _avatar.avatarChangedEvent.AddListener(delegate () {
                        InitDockingSlotHelperForHeadwear(_avatar);
                    });
                }
            }
            // Subscribed after the loop over existing avatars, so the avatar-added path covers
            // only avatars that arrive later.
            AvatarManager.instance.avatarAddedEvent.AddListener(OnAvatarJoinedEvent);
        }

        private void OnAvatarJoinedEvent(GameObject go)
        {
            Avatar _avatar = go.GetComponent<Avatar>();
            if (_avatar != null)
            {
                InitDockingSlotHelperForHeadwear(_avatar);
                _avatar.avatarChangedEvent.AddListener(delegate () {
                    InitDockingSlotHelperForHeadwear(_avatar);
                });
            }
        }

        private void InitDockingSlotHelperForHeadwear(Avatar avatar)
        {
            GameObject bodyPartGO = avatar.GetHeadwearSlotGO();
            if (bodyPartGO != null)
            {
                AudioPeer audioPeer = avatar.GetComponentInChildren<AudioPeer>();
                // The client id from the avatar's child AudioPeer both names the slot and is what
                // the DragHandles receive.
                int _clientId = audioPeer.clientId.Get();
                InitDockingSlotHelper(avatar, bodyPartGO, "Headwear", new Vector3(0.0f, 0.0f, 0.0f), new Vector3(0.0f, 180.0f, 0.0f));
                // Need to delay operation until SceneInitDone because Fixture.Reference() schedules the actual referencing after SceneInit is done
                if (SceneManager.instance.GetSceneInitInProgressFlag())
                {
                    int _capturedClientId = _clientId;
                    // Each call made during scene init adds one more listener; nothing here
                    // removes it after it fires.
                    SceneManager.instance.sceneInitDoneEvent.AddListener(delegate () {
                        AddDockingSlotRefToHeadwearObjects(_capturedClientId); 
                    });
                }
                else
                {
                    AddDockingSlotRefToHeadwearObjects(_clientId);
                }
            }
        }

        private void InitDockingSlotHelper(Avatar avatar, GameObject bodyPartGO, string bodyPartLabel, Vector3 pos, Vector3 rot)
        {
            AudioPeer audioPeer = avatar.GetComponentInChildren<AudioPeer>();
            int _clientId = audioPeer.clientId.Get();
            // Slot and group names follow DS_label_AvatarN and DSG_label_AvatarN, so client id 7
            // gives DS_Headwear_Avatar7 and DSG_Headwear_Avatar7.
            NetworkDockingSlot _nds = ObjectDraggingManager.instance.InitNetworkDockingSlot(NetworkRegistrationMode.DEFAULT, PersistenceLevel.DEFAULT, _clientId, pos, rot, Vector3.one, "DS_" + bodyPartLabel + "_Avatar" + _clientId, "DSG_" + bodyPartLabel + "_Avatar" + _clientId);
            _nds.SetParent(bodyPartGO);
            avatar.AddAvatarGeometryDestroyListener(_nds.DockedObjectsReset);
        }

        private void AddDockingSlotRefToHeadwearObjects(int avatarId)
        {
            foreach (string h in headwearObjects)
            {
                Fixture.Reference(h, delegate (IFixture fixture) {
                    // Fixtures without a DragHandle are skipped.
                    if (fixture.GetComponent<DragHandle>() != null)
                    {
                        fixture.GetComponent<DragHandle>().AddDockingSlot(avatarId);
                    }
                });
            }
        }
    }
}
