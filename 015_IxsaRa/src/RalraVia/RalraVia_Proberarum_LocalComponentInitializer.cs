/*
 * Sets up headwear docking slots for avatars and a single-eye mirror portal camera for this scene.
 * Awake handles avatars already present, adds a rerun on each avatar's avatarChangedEvent, and
 * subscribes to sceneInitDoneEvent, which builds the portal, and to avatarAddedEvent for later
 * avatars. Each slot is created with MASTER registration and no persistence, parented to the
 * avatar's headwear slot, and registered with ObjectDraggingManager under its DS_ name only once
 * the slot raises ready. The two named fixtures' DragHandles then receive the avatar's client id
 * so the headwear can dock there.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.People;
using TelneMex;
using Avatar = IxsaRa.People.Avatar;

namespace RalraVia {
    public class RalraVia_Proberarum_LocalComponentInitializer : MonoBehaviour
    {
        /// <summary>
        /// Only these two fixtures receive avatar docking slots.
        /// </summary>
        private List<string> headwearObjects = new List<string>() { "Ritterhelm", "KroneRot"};

        void Awake()
        {
            List<GameObject> results = AvatarManager.instance.GetAllAvatars();
            foreach (GameObject go in results)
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
            // The portal is built from this event, so it waits until scene initialisation reports
            // done after this Awake.
            SceneManager.instance.sceneInitDoneEvent.AddListener(OnSceneInitDoneEvent);
            // Subscribed after the loop, so avatars already present are handled only by the loop.
            AvatarManager.instance.avatarAddedEvent.AddListener(OnAvatarAddedEvent);
        }

        private void OnAvatarAddedEvent(GameObject go)
        {
            Avatar _avatar = go.GetComponent<Avatar>();
            if (_avatar != null)
            {
                // Handle headwear
                GameObject bodyPartGO = _avatar.GetHeadwearSlotGO();
                if (bodyPartGO != null)
                {
                    AudioPeer audioPeer = _avatar.GetComponentInChildren<AudioPeer>();
                    int _clientId = audioPeer.clientId.Get();
                    InitDockingSlotHelper(_avatar, bodyPartGO, "Headwear", new Vector3(0.0f, 0.0f, 0.0f), new Vector3(0.0f, 180.0f, 0.0f));

                    // Unlike the Awake path, this links fixtures at once, without checking
                    // the scene-init flag.
                    AddDockingSlotRefToHeadwearObjects(_clientId);
                }
                // Later changes to this avatar go through InitDockingSlotHelperForHeadwear, which
                // does check the scene-init flag.
                _avatar.avatarChangedEvent.AddListener(delegate () {
                    InitDockingSlotHelperForHeadwear(_avatar);
                });
            }
        }

        /// <summary>
        /// While scene init is in progress the fixture links are queued on sceneInitDoneEvent with
        /// the client id read now; otherwise they are made at once.
        /// </summary>
        private void InitDockingSlotHelperForHeadwear(Avatar avatar)
        {
            GameObject bodyPartGO = avatar.GetHeadwearSlotGO();
            if (bodyPartGO != null)
            {
                AudioPeer audioPeer = avatar.GetComponentInChildren<AudioPeer>();
                int _clientId = audioPeer.clientId.Get();
                InitDockingSlotHelper(avatar, bodyPartGO, "Headwear", new Vector3(0.0f, 0.0f, 0.0f), new Vector3(0.0f, 180.0f, 0.0f));
                // Need to delay operation until SceneInitDone because Fixture.Reference() schedules the actual referencing after SceneInit is done
                if (SceneManager.instance.GetSceneInitInProgressFlag())
                {
                    int _capturedClientId = _clientId;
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
            // Slot and group names follow DS_Headwear_AvatarN and DSG_Headwear_AvatarN; MASTER
            // registration with PersistenceLevel.NONE is used for every slot here.
            NetworkDockingSlot _nds = ObjectDraggingManager.instance.InitNetworkDockingSlot(NetworkRegistrationMode.MASTER, PersistenceLevel.NONE, _clientId, pos, rot, Vector3.one, "DS_" + bodyPartLabel + "_Avatar" + _clientId, "DSG_" + bodyPartLabel +"_Avatar" + _clientId);
            // Need to delay operation due to racing condition before makeNetworkObject can be called
            int __clientId = _clientId;
            // Registration waits for the slot's ready event and uses the id copied above, so each
            // closure registers its own slot under the same name it was created with.
            _nds.ready.AddListener(delegate () {
                ObjectDraggingManager.instance.RegisterNetworkDockingSlot("DS_" + bodyPartLabel + "_Avatar" + __clientId, _nds);
            });

            // Parenting and the geometry-destroy reset happen at once, without waiting for ready.
            _nds.SetParent(bodyPartGO);
            avatar.AddAvatarGeometryDestroyListener(_nds.DockedObjectsReset);
        }        

        /// <summary>
        /// Runs once for each sceneInitDoneEvent raised after Awake subscribed it.
        /// </summary>
        private void OnSceneInitDoneEvent()
        {
            InitPortalCam();
        }      

        private void AddDockingSlotRefToHeadwearObjects(int avatarId)
        {
            foreach (string h in headwearObjects)
            {
                Fixture.Reference(h, delegate (IFixture fixture) {
                    if (fixture.GetComponent<DragHandle>() != null)
                    {
                        fixture.GetComponent<DragHandle>().AddDockingSlot(avatarId);
                    }
                });
            }
        }

        private void InitPortalCam()
        {
            // The portal config is filled field by field, handed to the loader, and then looked up
            // again by the same name, Mirror.
            IxsaRa.Portals.PortalConfig _camPortal = new IxsaRa.Portals.PortalConfig();
            _camPortal.name = "Mirror";
            _camPortal.position = new Vector3(-2.12f, 1.8f, 24.85f);
            _camPortal.rotation = new Vector3(0f, 180f, 0f);
            _camPortal.scale = Vector3.one;
            _camPortal.nearPlane = 0.05f;
            _camPortal.renderTextureWidth = 2048;
            _camPortal.renderTextureHeight = 2048;
            IxsaRa.Portals.PortalConfig.PlaneConfig _camPlane = new IxsaRa.Portals.PortalConfig.PlaneConfig();
            _camPlane.name = "Display0";
            _camPlane.position = new Vector3(-2.12f, 1.8f, 24.06f);
            _camPlane.rotation = new Vector3(90f, 180f, 0f);
            // The negative X scale flips the display plane along its X axis.
            _camPlane.scale = new Vector3(-0.35f, 1f, 0.35f);
            _camPortal.planes.Add(_camPlane);
            IxsaRa.Core.PortalLoaderManager.instance.loader.CreatePortalObject(_camPortal);
            // Lookup uses the name set above; when the loader returns null, the camera change is
            // skipped.
            IxsaRa.Portals.PortalObject _camPortalObject = IxsaRa.Core.PortalLoaderManager.instance.loader.GetPortalObject("Mirror");
            if (_camPortalObject != null)
            {
                // Make this camera one eye only
                _camPortalObject.GetCameraGameObject().GetComponent<Camera>().stereoTargetEye = StereoTargetEyeMask.None;
            }
        }
    }
}
