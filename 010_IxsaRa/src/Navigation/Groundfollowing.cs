/*
 * Keeps a navigation platform resting on the ground below it by casting a ray straight down from a
 * point above the platform and moving the platform toward the hit. GroundfollowingUpdate builds
 * the ray, starts an asynchronous raycast whose result lands in hitInfo when it completes, and
 * then calls CalcResponse, which acts on whatever hitInfo holds at that moment, so a step may use
 * the result of an earlier raycast. Ground above the platform lifts it, small gaps below lower it
 * gradually, and gaps beyond 1.5 units start an accelerating fall. The setters control enabling,
 * blocking and the pick range, clear the cached hit and fall state where needed, and can persist
 * values in PlayerPrefs.
 */
using System;
using UnityEngine;
using IxsaRa.CameraRaycast;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Navigation
{
    public class Groundfollowing : MonoBehaviour
    {
        /// <summary>
        /// Chooses which caller drives GroundfollowingUpdate: Unity's Update, LateUpdate, or, with
        /// EXPLICIT, only outside code calling it directly.
        /// </summary>
        public TriggerPolicy triggerPolicy = TriggerPolicy.EXPLICIT;

        public enum TriggerPolicy
        {
            UPDATE,
            LATE_UPDATE,
            EXPLICIT
        }

        public CameraRaycastObject cameraRaycast;
        public GameObject cameraGO;
        public GameObject navigationPlatformGO;

        /// <summary>
        /// enabledFlag and blockedFlag both gate every update; fallingFlag with fallStartTime
        /// tracks a fall in progress so fall speed grows from the moment it began.
        /// </summary>
        bool enabledFlag = false;
        bool blockedFlag = false;
        bool fallingFlag = false;
        float fallStartTime;

        [Header("GF Range")]
        public float pickStartHeightOffset = 0.5f;

        [SerializeField]
        public float pickDistance = 1.5f;

        /// <summary>
        /// Share of the height gap corrected per call when the ground is below the platform, and
        /// the minimum share when it is above.
        /// </summary>
        [SerializeField]
        float heightDiffCorrectionFactor = 0.2f;

        /// <summary>
        /// Latest stored raycast result; null until a raycast completes, and again after disabling
        /// or blocking clears it.
        /// </summary>
        CameraRaycastObject.CrcHitInfo? hitInfo = null;

        /// <summary>
        /// Fills missing references from the navigation and viewing-setup singletons and restores
        /// saved settings, passing false so loading does not write them back to PlayerPrefs.
        /// </summary>
        void Start()
        {
            if (cameraRaycast == null)
            {
                cameraRaycast = NavigationInitializer.instance?.cameraRaycast;
            }

            if (cameraGO == null)
            {
                cameraGO = ViewingSetupManager.instance?.GetViewingSetup()?.GetCameraGO(0);
            }

            if (PlayerPrefs.HasKey("GroundfollowingEnabledFlag"))
            {
                SetEnabledFlag(PlayerPrefs.GetInt("GroundfollowingEnabledFlag") == 1, false);
            }

            if (PlayerPrefs.HasKey("GroundfollowingPickStartHeight"))
            {
                SetPickStartHeightOffset(PlayerPrefs.GetFloat("GroundfollowingPickStartHeight"), false);
            }

            if (PlayerPrefs.HasKey("GroundfollowingPickDistance"))
            {
                SetPickDistance(PlayerPrefs.GetFloat("GroundfollowingPickDistance"), false);
            }
        }

        void Update()
        {
            if (triggerPolicy == TriggerPolicy.UPDATE)
            {
                GroundfollowingUpdate();
            }
        }

        private void LateUpdate()
        {
            if (triggerPolicy == TriggerPolicy.LATE_UPDATE)
            {
                GroundfollowingUpdate();
            }
        }

        /// <summary>
        /// Disabling drops the cached hit and fall state so that re-enabling does not act on a
        /// stale ground point or resume an old fall timer.
        /// </summary>
        public void SetEnabledFlag(bool flag, bool saveToPlayerPrefs = true)
        {
            enabledFlag = flag;
            if (!enabledFlag)
            {
                hitInfo = null;
                fallingFlag = false;
            }

            if(saveToPlayerPrefs)
            {
                PlayerPrefs.SetInt("GroundfollowingEnabledFlag", flag?1:0);
            }
        }

        public bool GetEnabledFlag()
        {
            return enabledFlag;
        }

        /// <summary>
        /// Clears the cached hit and fall state for both true and false, so each change of the
        /// blocked state starts ground following afresh.
        /// </summary>
        public void SetBlockedFlag(bool flag)
        {
            blockedFlag = flag;
            hitInfo = null;
            fallingFlag = false;
        }

        public void SetPickStartHeightOffset(float value, bool saveToPlayerPrefs = true)
        {
            pickStartHeightOffset = value;

            if (saveToPlayerPrefs)
            {
                PlayerPrefs.SetFloat("GroundfollowingPickStartHeight", value);
            }
        }

        public void SetPickDistance(float value, bool saveToPlayerPrefs = true)
        {
            pickDistance = value;

            if (saveToPlayerPrefs)
            {
                PlayerPrefs.SetFloat("GroundfollowingPickDistance", value);
            }
        }

        /// <summary>
        /// Returns at once while disabled or blocked. Otherwise the ray starts
        /// pickStartHeightOffset above the platform, scaled by its x scale, and reaches
        /// pickDistance times the lossy x scale downward; with 1.5 and a scale of 2 the ray is 3
        /// units long.
        /// </summary>
        public void GroundfollowingUpdate()
        {
            if (!enabledFlag || blockedFlag)
            {
                return;
            }

            // define start position and direction of raycast
            Matrix4x4 mat = Matrix4x4.Translate(navigationPlatformGO.transform.localPosition + Vector3.up*pickStartHeightOffset* navigationPlatformGO.transform.localScale.x);

            // support of lateral displacement of cameraGO from navigationPlatform origin
            if(cameraGO != null)
            { 
                // With a camera, its pose is expressed in a platform frame built from position,
                // yaw only and scale, so the ray starts under the camera's horizontal position
                // rather than the platform origin, while its height stays at pickStartHeightOffset
                // in platform units.
                var transPlatform = Matrix4x4.Translate(navigationPlatformGO.transform.localPosition);
                var rotPlatform = Matrix4x4.Rotate(Quaternion.Euler(0, navigationPlatformGO.transform.eulerAngles.y, 0));
                var scalePlatform = Matrix4x4.Scale(navigationPlatformGO.transform.localScale);

                Matrix4x4 matPlatform = transPlatform * rotPlatform * scalePlatform;

                var toPlatformSpace = matPlatform.inverse * cameraGO.transform.localToWorldMatrix;

                Vector3 newOffset = new Vector3(toPlatformSpace.GetPosition().x, pickStartHeightOffset, toPlatformSpace.GetPosition().z);

                mat = matPlatform * Matrix4x4.Translate(newOffset);
            }

            // AsyncRaycast is not awaited, so CalcResponse below may still see hitInfo from a
            // previous call if this raycast has not finished.
            AsyncRaycast(pickDistance * navigationPlatformGO.transform.lossyScale.x, new Ray(mat.GetPosition(), Vector3.down));
            
            CalcResponse();
        }

        /// <summary>
        /// After the raycast completes, the result is stored only if ground following is still
        /// enabled and unblocked, so a late result cannot restore a hit that the setters cleared in
        /// the meantime.
        /// </summary>
        private async void AsyncRaycast(float pickDist, Ray ray)
        {
            await cameraRaycast.RaycastAsync(ray, pickDist);
            
            if (enabledFlag && !blockedFlag)
            {
                hitInfo = cameraRaycast.GetHitInfo();
            }
        }

        /// <summary>
        /// A null hitInfo fails the lifted comparison and nothing moves. The hit point is put into
        /// a frame of platform position and yaw without scale, so newDist is the ground height
        /// relative to the platform origin, positive when the ground is above it.
        /// </summary>
        void CalcResponse()
        {
            if (hitInfo?.distance > 0)
            {
                var transPlatform = Matrix4x4.Translate(navigationPlatformGO.transform.localPosition);
                var rotPlatform = Matrix4x4.Rotate(Quaternion.Euler(0, navigationPlatformGO.transform.eulerAngles.y, 0));

                Matrix4x4 matPlatform = transPlatform * rotPlatform;

                var toPlatformSpace = matPlatform.inverse * Matrix4x4.Translate(hitInfo.Value.point);

                var newDist = toPlatformSpace.GetPosition().y;

                Vector3 moveBack = Vector3.up * newDist;

                var factor = heightDiffCorrectionFactor;
                if (newDist > 0)
                {
                    // Upward correction grows with the square of the gap relative to
                    // pickStartHeightOffset: with offset 0.5 and newDist 0.25 the ratio 0.5
                    // squares to 0.25, above 0.2, so the platform rises 0.0625; a gap of 0.5 or
                    // more gives factor 1 and a full step.
                    var f = Mathf.Pow(Mathf.Clamp01(newDist / pickStartHeightOffset), 2);
                    factor = Mathf.Max(heightDiffCorrectionFactor, f);
                    navigationPlatformGO.transform.Translate(moveBack * factor);
                    fallingFlag = false;
                }
                else
                {
                    // Ground more than 1.5 units below starts or continues a fall instead of a
                    // proportional step.
                    if (newDist < -1.5f)
                    {
                        if (!fallingFlag)
                        {
                            fallingFlag = true;
                            // Fall speed is 9.81 times the seconds since this time, capped at 20;
                            // one second in, at 60 frames per second and scale 1, the platform
                            // drops about 0.16 per frame, and a step never exceeds the remaining
                            // gap, so it cannot pass below the hit point.
                            fallStartTime = Time.time;
                        }

                        // current velocity
                        float velocity = 9.81f * (Time.time - fallStartTime); // size of earth gravitation

                        // frametime
                        float movedist = Mathf.Min(velocity, 20) * Time.deltaTime*navigationPlatformGO.transform.localScale.x;

                        // min height diff threshold
                        movedist = Mathf.Min(movedist, Mathf.Abs(newDist));

                        navigationPlatformGO.transform.Translate(-Vector3.up * movedist);
                    }
                    else
                    {
                        // Gaps from 0 to 1.5 below close by heightDiffCorrectionFactor per call;
                        // with 0.2 and newDist -1 the platform drops 0.2, and a zero gap leaves it
                        // in place.
                        navigationPlatformGO.transform.Translate(moveBack * factor); // naive correction of hover
                        fallingFlag = false;
                    }
                }
            }
        }
    }

}
