/*
 * Keeps a singleton index of Poi objects and moves the local user to whichever one becomes active.
 * ObjectIndex holds a plain list and raises OnIndexChanged with that same list after each register
 * or unregister. SetActivePoi clears the previous POI's active flag and stores the new one.
 * ActivatePoi then picks the pose for the local user's role and jumps the navigation platform
 * there when it is far enough away. Once the jump has executed, it applies the POI's passthrough
 * mode and subgroup visibility.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;
using TelneMex;

namespace IxsaRa.SceneObjects.Poi
{

    /// <summary>
    /// Generic list-backed index; S is the concrete manager handed to Singleton, T the indexed
    /// type.
    /// </summary>
    public class ObjectIndex<T, S> : Singleton<S> where S : MonoBehaviour
    {

        List<T> objects = new List<T>();

        public UnityEngine.Events.UnityEvent<List<T>> OnIndexChanged = new UnityEngine.Events.UnityEvent<List<T>>();

        public void RegisterObject(T obj)
        {
            // Duplicates are kept, so an object registered twice needs two unregisters to vanish.
            objects.Add(obj);
            OnIndexChanged.Invoke(objects);
        }

        public void UnregisterObject(T obj)
        {
            // Removing an object that is not in the list changes nothing but still raises the
            // event.
            objects.Remove(obj);
            OnIndexChanged.Invoke(objects);
        }

        public List<T> GetList()
        {
            return objects;
        }

    }

    public class PoiManager : ObjectIndex<Poi, PoiManager>
    {
        /// <summary>
        /// The POI last passed to SetActivePoi; null until the first call.
        /// </summary>
        protected Poi activePoi;

        internal void SetActivePoi(Poi poi)
        {
            // Activating the current POI again returns here, so the user is not moved a second
            // time.
            if (poi == activePoi) return;

            // Unity's bool conversion is false for null and for destroyed objects, so those skip
            // the reset.
            if (activePoi) activePoi.active.Set(false);
            activePoi = poi;
            ActivatePoi(poi);
        }


        protected void ActivatePoi(Poi poi)
        {
            Debug.Log("++ SHOULD activate Poi " + poi.uid.Get());
            string role = UserManager.instance.GetLocalUser().GetUserRole();
        
            // GetPoiPose returns null for the ignore-POI role or when no pose fits, and then
            // nothing moves.
            PoiPose pose = poi.GetPoiPose(role);
            if (pose != null)
            {
                //apply pose
                Debug.Log(string.Format("Start Apply POI <{0}> Pose for role <{1}>: {2}", poi.uid.Get(), pose.role.Get(), pose.transform.position));
                // Only the executed callback does work, so parameters change after the jump rather
                // than at its start or end.
                ApplyPose(pose, () => 
                {
                }, () => 
                {
                    ApplyPOIParameter(poi, pose);
                }, () => 
                {
                });
            }
        }

        /// <summary>
        /// Moves the local navigation platform to the pose. If the platform is already there, the
        /// three callbacks fire at once in start, executed, finished order, so callers see the same
        /// sequence either way.
        /// </summary>
        private void ApplyPose(
            PoiPose newPose, 
            System.Action transitionProcessStartedCallback = null, 
            System.Action transitionExecutedCallback = null, 
            System.Action transitionProcessFinishedCallback = null
        ){
            // HMD-type setups not registered in tracking space apply the pose in REFERENCE mode;
            // all others use PLATFORM.
            var referenceMode = NavigationPlatform.ReferenceMode.PLATFORM;

            switch(UserManager.instance.GetLocalUser().GetDeviceType())
            {
                case ViewingSetup.DeviceType.HMD:
                case ViewingSetup.DeviceType.HMD_WEB_BROWSER:
                case ViewingSetup.DeviceType.ROOM_SETUP:             
                    var currentViewingSetup = ViewingSetupManager.instance.GetViewingSetup();                  
                    if(!currentViewingSetup.GetRegisteredInTrackingSpaceFlag()){
                        referenceMode = NavigationPlatform.ReferenceMode.REFERENCE;
                    }
                    break;
            }

            // Distance is in world units and the angle in degrees. For example, a 0.005 move with
            // a 0.05 degree turn counts as arrived, while a 0.02 move triggers a jump.
            var epsilonMove = 0.01f;
            var epsilonTurn = 0.1f;

            Vector3 currentPosePosition = Vector3.zero;
            Quaternion currentPoseOrientation = Quaternion.identity;
            Vector3 currentPoseScale = Vector3.one;
            NavigationPlatform platform = UserManager.instance.GetLocalUser().GetNavigationPlatform();
            // The current pose is always read in PLATFORM mode, whichever mode is used to apply
            // the new one.
            platform.GetNavigationPose(ref currentPosePosition, ref currentPoseOrientation, ref currentPoseScale, NavigationPlatform.ReferenceMode.PLATFORM);


            if (Vector3.Distance(currentPosePosition, newPose.transform.position) > epsilonMove ||
                Quaternion.Angle(currentPoseOrientation, newPose.transform.rotation) > epsilonTurn
            ) {
                // Move user only if there is some significant difference
                platform.ApplyNavigationPose(
                    newPose.transform.position, 
                    newPose.transform.rotation, 
                    newPose.transform.lossyScale, 
                    NavigationPlatform.TransitionType.JUMP, 
                    referenceMode,
                    transitionProcessStartedCallback, 
                    transitionExecutedCallback, 
                    transitionProcessFinishedCallback
                    );
            } else
            {
                if (transitionProcessStartedCallback != null)
                {
                    transitionProcessStartedCallback();
                }

                if (transitionExecutedCallback != null)
                {
                    transitionExecutedCallback();
                }

                if (transitionProcessFinishedCallback != null)
                {
                    transitionProcessFinishedCallback();
                }
            }
        }

        /// <summary>
        /// Passthrough always comes from the POI; the visibility lists come from the pose only when
        /// it sets overrideBlackWhitelists.
        /// </summary>
        private void ApplyPOIParameter(Poi poi, PoiPose pose)
        {
            ApplyPassthrough(poi.passthrough.Get());

            if (pose.overrideBlackWhitelists.Get())
            {
                ApplyVisibilitySettings(pose.whitelist.Get(), pose.blacklist.Get());
            }
            else
            {
                ApplyVisibilitySettings(poi.whitelist.Get(), poi.blacklist.Get());
            }
        }

        private void ApplyPassthrough(PassthroughMode passthrough)
        {
            switch (passthrough)
            {
                case PassthroughMode.OFF:
                    LightingAndVisualizationManager.instance.EnablePassthroughMode(false);
                    break;

                case PassthroughMode.ON:
                    LightingAndVisualizationManager.instance.EnablePassthroughMode(true);
                    break;

                // UNCHANGED, and any other value, re-applies the current local mode and passes
                // false as the second argument.
                default:
                    //Do nothing = keep current passthrough setting
                    bool currentPassthroughMode = LightingAndVisualizationManager.instance.GetLocalPassthroughMode();
                    LightingAndVisualizationManager.instance.EnablePassthroughMode(currentPassthroughMode, false);
                    break;
            }
        }

        /// <param name="forceOnList">Gets activated</param>
        /// <param name="forceOffList">Gets deactivated</param>
        private void ApplyVisibilitySettings(List<string> forceOnList, List<string> forceOffList)
        {
            //Apply default values for other objects / subgroups
            List<string> defaultVisibilityList = new List<string>();

            // Each subgroup named in neither list gets Default. With subgroups A, B, C, whitelist
            // [A] and blacklist [B], A is forced on, B off, and C is default.
            foreach (SubgroupManager.SubgroupObject subGroupObject in SubgroupManager.instance.GetSubgroupObjectList())
            {
                // A null list counts as empty here.
                if ((forceOnList == null || !forceOnList.Contains(subGroupObject.subgroupName)) &&
                    (forceOffList == null || !forceOffList.Contains(subGroupObject.subgroupName)))
                {
                    defaultVisibilityList.Add(subGroupObject.subgroupName);
                }
            }

            // A name in both lists gets ForceOn and then ForceOff, so the ForceOff call comes
            // last. Listed names that match no known subgroup are still passed on.
            SetSubgroupVisibilityState(defaultVisibilityList, IObjectVisualizationManager.Visibility.Default);
            SetSubgroupVisibilityState(forceOnList, IObjectVisualizationManager.Visibility.ForceOn);
            SetSubgroupVisibilityState(forceOffList, IObjectVisualizationManager.Visibility.ForceOff);
        }

        private void SetSubgroupVisibilityState(List<string> list, IObjectVisualizationManager.Visibility visibility)
        {
            // A null list forces nothing.
            if (list == null)
            {
                return;
            }

            foreach (string subgroupName in list)
            {
                SubgroupManager.instance.SetSubgroupVisibility(subgroupName, visibility);
            }
        }
    }

}
