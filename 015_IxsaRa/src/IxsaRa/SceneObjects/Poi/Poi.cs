using TelneMex;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.SceneObjects.Poi
{
    /// <summary>
    /// A point of interest; setting active moves each user to the pose matching their role and
    /// device and applies passthrough and visibility.
    /// </summary>
    public class Poi : NetworkLocalTransformObject
    {

        internal NetworkProperty<bool> active;

        protected NetworkProperty<string> description;

        protected NetworkProperty<int> order;

        protected NetworkProperty<string> imageUrl;

        internal NetworkProperty<PassthroughMode> passthrough;

        internal NetworkProperty<List<string>> blacklist;

        internal NetworkProperty<List<string>> whitelist;

        protected override void Awake()
        {
            // Only a true value acts; false is applied when another PoI takes over, so nothing
            // needs undoing.
            active = new NetworkProperty<bool>(SetActive, false);

            description = new NetworkProperty<string>(_value => { }, "New PoI");
            order = new NetworkProperty<int>(_value => { });
            imageUrl = new NetworkProperty<string>(_value => { }, "https://picsum.photos/300/200");
            passthrough = new NetworkProperty<PassthroughMode>(_value => { }, PassthroughMode.UNCHANGED);
            blacklist = new NetworkProperty<List<string>>(_value => { });
            whitelist = new NetworkProperty<List<string>>(_value => { });
            AddProperty("active", active);
            AddProperty("description", description);
            AddProperty("order", order);
            AddProperty("imageUrl", imageUrl);
            AddProperty("passthrough", passthrough);
            AddProperty("blacklist", blacklist);
            AddProperty("whitelist", whitelist);

            // Properties are added before base.Awake so the base sees them during setup.
            base.Awake();

            // Registration waits for readiness so active holds its synced value before being
            // checked.
            WhenReady(() =>
            {
                PoiManager.instance.RegisterObject(this);
                if (active.Get()) PoiManager.instance.SetActivePoi(this);
            });
        }

        public void SetActive(bool _active)
        {
            if (_active)
            {
                PoiManager.instance.SetActivePoi(this);
            }
        }

        public int GetOrder()
        {
            return order.Get();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            PoiManager.instance.UnregisterObject(this);
        }

        /// <summary>
        /// Returns the pose that best suits a given user role.
        /// 
        /// Searches through all the local poses of a PoI and selects the pose that complies with these conditions 
        /// in the same order as stated below:
        /// 1) a PoI pose with an exact match between the given user role and the pose role
        /// 2) a PoI pose with an HMD pose role
        /// 3) a PoI pose with an ordinary user role
        /// </summary>
        /// <returns> The best suiting Poi pose for a given user role</returns>
        public PoiPose GetPoiPose(string role)
        {
            // Users with the ignore role are never moved by a PoI.
            if (role == UserManager.instance.GetIgnorePOIRole()){
                return null;
            }

            var tmpHMDPoiPose = (PoiPose)null;
            var tmpUserPoiPose = (PoiPose)null;
            // Includes poses on nested children, in hierarchy order; for duplicate roles the last
            // one found wins in each fallback.
            List<PoiPose> localPoses = new List<PoiPose>(GetComponentsInChildren<PoiPose>());

            foreach (var localPose in localPoses) {
                //exact user role match
                if (localPose.role.Get() == role) {
                    return localPose;
                }

                //other choices
                if (localPose.role.Get() == UserManager.instance.GetDefaultHMDRole()){
                    tmpHMDPoiPose = localPose;
                }
                else if (localPose.role.Get() == UserManager.instance.GetDefaultRole()) {
                    tmpUserPoiPose = localPose;
                }
            }

            //prefer HMD poi pose for HMD devices
            switch(UserManager.instance.GetLocalUser().GetDeviceType()){
                case ViewingSetup.DeviceType.HMD:
                case ViewingSetup.DeviceType.HMD_WEB_BROWSER:
                case ViewingSetup.DeviceType.ROOM_SETUP:
                    if (tmpHMDPoiPose != null) 
                    {
                        return tmpHMDPoiPose;
                    }
                break;
            }

            //prefer default user role otherwise
            return tmpUserPoiPose;
        }
    }

}
