/*
 * Sets up the scene's lighting, shadows, anti-aliasing, background and passthrough for the local
 * client from the active scene description held by SceneManager, and shares one passthrough flag
 * across the session through a NetworkProperty. Awake registers that property, adds a
 * ReflectionProbe and reads the stored quality settings. Init then builds directional lights from
 * the scene description and pushes the stored shadow settings onto them. Directional lights are
 * kept in lightList so shadow changes can reach them, while an optional view-dependent light is
 * kept apart. Clear, which OnDisable also runs, destroys the built lights and requests passthrough
 * on, and it should precede another Init so that lights do not pile up.
 */
using TelneMex;
using System.Collections.Generic;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace IxsaRa.Core
{
    public class LightingAndVisualizationManager : NetworkObject
    {
        /// <summary>
        /// Singleton set in Awake; a second instance removes its own component and leaves this one
        /// in place.
        /// </summary>
        public static LightingAndVisualizationManager instance { get; private set; }

        [SerializeField]
        GameObject avatarFallbackLight;

        /// <summary>
        /// Directional lights built from the scene description. SetShadowType and SetShadowQuality
        /// update every light in it, and only Clear empties it.
        /// </summary>
        private List<Light> lightList                = new List<Light>();
        /// <summary>
        /// The optional view-dependent light, kept outside lightList; it is null when none was
        /// built or after Clear.
        /// </summary>
        private GameObject viewDependentLightObject;

        /// <summary>
        /// The last chosen shadow settings; Init reads them back and reapplies them to newly built
        /// lights.
        /// </summary>
        private ShadowType shadowType;
        private ShadowQuality shadowQuality;

        /// <summary>
        /// Every ambient mode disables this probe except trilight with a negative intensity, so
        /// after those modes ApplyAmbientLightingSettingsFromDB renders it only in that case.
        /// </summary>
        private ReflectionProbe reflectionProbe;

        /// <summary>
        /// The ordinal values of these enums are written to PlayerPrefs as ints, so reordering
        /// members changes what stored preferences mean.
        /// </summary>
        public enum ShadowType
        {
            OFF, HARD, SOFT
        }

        public enum ShadowQuality
        {
            LOW, MEDIUM, HIGH, ULTRA
        }

        public enum AntiAliasing
        {
            /// <summary>
            /// SetAntiAliasing maps these members to QualitySettings sample counts of 0, 2, 4 and
            /// 8.
            /// </summary>
            OFF, MSAA2x, MSAA4x, MSAA8x
        }

        /// <summary>
        /// Registered in Awake under the key "passthrough", with ApplyGlobalPassthroughMode as its
        /// callback.
        /// </summary>
        private NetworkProperty<bool> globalPassthrough;
        /// <summary>
        /// The last passthrough state applied on this client; it only changes on device types that
        /// support passthrough.
        /// </summary>
        private bool localPassthrough;
        public UnityEvent<bool>       globalPassthroughChangedEvent  = new UnityEvent<bool>();
        public UnityEvent<bool>       localPassthroughChangedEvent   = new UnityEvent<bool>();
        /// <summary>
        /// Raised once per directional light after it is configured and added to lightList. The
        /// view-dependent light raises neither this event nor the destroyed event.
        /// </summary>
        public UnityEvent<GameObject> lightObjectLoadedEvent         = new UnityEvent<GameObject>();
        public UnityEvent<GameObject> lightObjectDestroyedEvent      = new UnityEvent<GameObject>();


        protected override void Awake()
        {
            // with this, instance is set before other objects invoke OnDestroy()
            if (instance != null && instance != this)
            {
                // Removes only this duplicate component, not its GameObject.
                Destroy(this);
                return;
            }
            instance = this;

            // AddComponent returns the probe enabled. It stays enabled until one of the ambient
            // lighting methods changes that.
            reflectionProbe = this.gameObject.AddComponent<ReflectionProbe>();

            globalPassthrough = new NetworkProperty<bool>(ApplyGlobalPassthroughMode, null);
            this.AddProperty("passthrough", globalPassthrough);

            // lightList is still empty here, so the shadow setters only record and persist the
            // values; Init later pushes them onto the lights.
            ReadInitialQualitySettings();

            base.Awake();
        }


        protected override void OnDisable()
        {
            // Tearing down on disable means a later Init starts from an empty lightList.
            Clear();

            base.OnDisable();
        }

        /// <summary>
        /// Clear networked passthrough settings. This should be called when leaving a session or joining a new one.
        /// </summary>
        public void Clear()
        {
            foreach (Light light in lightList)
            {
                // The event fires before DestroyImmediate so that listeners still receive a live
                // GameObject.
                lightObjectDestroyedEvent.Invoke(light.gameObject);
                DestroyImmediate(light.gameObject);
            }
            lightList.Clear();
            if (viewDependentLightObject != null)
            {
                DestroyImmediate(viewDependentLightObject);
                viewDependentLightObject = null;
            }
            // On supported devices this leaves the client in passthrough whatever the global flag
            // is, because a true request is never turned off by the global check.
            EnablePassthroughMode(true);
        }

        /// <summary>
        /// Init lighting and visualization settings as provided by scene description.
        /// </summary>
        public void Init()
        {
            // Lights must exist before the shadow setters run, since those setters only reach
            // lights already in lightList. The setters then override each light's own shadow
            // setting: a light described with 2 (soft) ends with no shadows when the stored type
            // is OFF.
            ApplyAmbientLightingSettingsFromDB();
            ApplyDirectLightingSettingsFromDB();
            SetShadowType(GetShadowType());
            SetShadowQuality(GetShadowQuality());
            ApplyCameraBackgroundModeSettingsFromDB();
            ApplyViewDependentDirectionalLightSettingsFromDB();

            float reflectionIntensity = SceneManager.instance.GetActiveSceneDescription().sceneLightingSettings.reflectionIntensity;
            // Clamped to the range 0 to 1: a value of 1.4 becomes 1.0, and -0.2 becomes 0.0.
            reflectionIntensity = reflectionIntensity > 1.0f ? 1.0f : reflectionIntensity;
            reflectionIntensity = reflectionIntensity < 0.0f ? 0.0f : reflectionIntensity;
            RenderSettings.reflectionIntensity = reflectionIntensity;
        }

        /// <summary>
        /// Get the current state of passthrough mode globally set for the session.
        /// </summary>
        public bool GetGlobalPassthroughMode()
        {
            return globalPassthrough.Get();
        }

        /// <summary>
        /// Get the current state of passthrough mode set for this client.
        /// </summary>
        public bool GetLocalPassthroughMode()
        {
            return localPassthrough;
        }

        /// <summary>
        /// Set the current state of passthrough mode globally for the session.
        /// </summary>
        public void SetGlobalPassthroughMode(bool mode)
        {
            // If ownership cannot be taken, the request is dropped silently and the value stays
            // unchanged.
            if (!this.TakeOwnership())
            {
                return;
            }

            globalPassthrough.Set(mode);
        }

        /// <summary>
        /// The value is applied locally before the global event is raised, so listeners on
        /// supported devices already see localPassthrough updated.
        /// </summary>
        private void ApplyGlobalPassthroughMode(bool mode)
        {
            EnablePassthroughMode(mode);
            globalPassthroughChangedEvent.Invoke(mode);
        }

        /// <summary>
        /// Enable passthrough for this client only, if global flag is false
        /// </summary>
        public void EnablePassthroughMode(bool flag, bool ignoreGlobalPassthrough = false)
        {
            // While the global flag is on and not ignored, the requested flag is forced to true,
            // so a client cannot leave passthrough that the session has turned on.
            if (!ignoreGlobalPassthrough && globalPassthrough.Get())
            {
                flag = globalPassthrough.Get() || flag;
            }

            ViewingSetup lVS = UserManager.instance.GetLocalUser().GetViewingSetup();

            // Only these two device types apply the change; on other devices localPassthrough
            // keeps its value and no event is raised.
            if (lVS.deviceType == ViewingSetup.DeviceType.META_QUEST || lVS.deviceType == ViewingSetup.DeviceType.GENERIC_VR_GLASSES) {
                lVS.EnablePassthroughMode(flag);
                localPassthrough = flag;
                localPassthroughChangedEvent.Invoke(flag);
            }
        }

        /// <summary>
        /// Test if the passthrough flag is set while ignoring if it is actually supported and functional. 
        /// </summary>
        public bool GetPassthroughEnabledFlag()
        {
            ViewingSetup lVS = UserManager.instance.GetLocalUser().GetViewingSetup();

            // Only META_QUEST with an OVRManager below its viewing setup reports a flag; every
            // other case, including GENERIC_VR_GLASSES, returns false.
            if (lVS.deviceType == ViewingSetup.DeviceType.META_QUEST)
            {
                OVRManager ovrManager = lVS.GetComponentInChildren<OVRManager>();
                if (ovrManager)
                {
                    return ovrManager.isInsightPassthroughEnabled;
                }
            }

            return false;
        }


        public void ApplyAmbientLightingSettingsFromDB()
        {
            SceneLightingSettings ls = SceneManager.instance.GetActiveSceneDescription().sceneLightingSettings;

            // environmentLightingSource selects 0 for a flat colour, 1 for a gradient and 2 for a
            // skybox. Any other value leaves the ambient settings and the probe's enabled state
            // unchanged.
            if (ls.environmentLightingSource == 0)
            {
                EnableSingleColorAmbientLighting(ls.ambientLightColor, ls.ambientLightIntensity);
            }
            else if (ls.environmentLightingSource == 1)
            {
                EnableTrilightAmbientLighting(ls.gradientSkyColor, ls.gradientEquatorColor, ls.gradientGroundColor);
            }
            else if (ls.environmentLightingSource == 2)
            {
                EnableSkyboxAmbientLighting();
            }
            
            if (reflectionProbe != null && reflectionProbe.enabled)
            {
                reflectionProbe.renderDynamicObjects = false;
                reflectionProbe.gameObject.SetActive(true);
                // dimB and dimC span the center plus or minus the dimensions, so (dimC - dimB) *
                // 0.5 equals the dimensions. For example, center (0,1,0) with dimensions (4,2,6)
                // gives a probe size of (4,2,6) around that center.
                Vector3 dimA = SceneManager.instance.GetSceneCenter();
                Vector3 dimD = SceneManager.instance.GetSceneDimensions();
                Vector3 dimB = dimA - dimD;
                Vector3 dimC = dimA + dimD;
                reflectionProbe.gameObject.transform.localPosition = dimA;
                reflectionProbe.size = (dimC-dimB)*0.5f;
                reflectionProbe.RenderProbe();
            }
        }

        /// <summary>
        /// Uses the colour and intensity as given, removes the skybox and disables the probe so
        /// that no reflection capture runs.
        /// </summary>
        public void EnableSingleColorAmbientLighting(Color ambientLight, float ambientIntensity)
        {
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.ambientLight = ambientLight;
            RenderSettings.ambientIntensity = ambientIntensity;
            RenderSettings.skybox = null;
            reflectionProbe.enabled = false;
        }

        public void EnableTrilightAmbientLighting(Color ambientSkyColor, Color ambientEquatorColor, Color ambientGroundColor)
        {
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.ambientSkyColor = ambientSkyColor;
            RenderSettings.ambientEquatorColor = ambientEquatorColor;
            RenderSettings.ambientGroundColor = ambientGroundColor;
            RenderSettings.skybox = null;
            reflectionProbe.enabled = false;

            SceneLightingSettings ls = SceneManager.instance.GetActiveSceneDescription().sceneLightingSettings;
            // A negative ambient intensity in the description acts as a switch. It loads a skybox
            // material for reflections and sets the probe to realtime, refreshed only when
            // RenderProbe is called.
            if (ls != null && ls.ambientLightIntensity < 0.0f)
            {
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
                RenderSettings.skybox = Resources.Load<Material>("Skybox/HallOfFinFish");

                reflectionProbe.mode = ReflectionProbeMode.Realtime;
                reflectionProbe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;

                int mask = reflectionProbe.cullingMask;
                reflectionProbe.cullingMask = 1 << LayerMask.NameToLayer("Nothing");
                reflectionProbe.enabled = true;
            }
        }

        public void EnableSkyboxAmbientLighting()
        {
            // Ambient intensity is reset to 1, so the intensity in the description has no effect
            // in this mode.
            RenderSettings.skybox = Resources.Load<Material>("Skybox/Skybox");
            RenderSettings.ambientMode = AmbientMode.Skybox;
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
            RenderSettings.ambientIntensity = 1.0f;
            reflectionProbe.enabled = false;
        }


        private void ApplyDirectLightingSettingsFromDB()
        {
            // Each entry's eulerAngles is read by index and needs three values; color needs four
            // values (RGBA).
            List<DirectionalLightSettings> directionalLightSettingsList = SceneManager.instance.GetActiveSceneDescription().sceneLightingSettings.directionalLights;
            foreach (DirectionalLightSettings d in directionalLightSettingsList)
            {
                Debug.Log("Init directional light: " + d.name);

                GameObject obj = new GameObject(d.name);
                obj.transform.rotation = Quaternion.Euler(d.eulerAngles[0], d.eulerAngles[1], d.eulerAngles[2]);
                // With worldPositionStays false, the rotation just set is kept as the local
                // rotation, so lights are oriented relative to this manager's transform.
                obj.transform.SetParent(this.transform, false);

                obj.AddComponent<Light>();
                Light light = obj.GetComponent<Light>();
                light.type = LightType.Directional;
                light.color = new Color(d.color[0], d.color[1], d.color[2], d.color[3]);
                light.intensity = d.intensity;
                // shadowType values other than 0, 1 and 2 leave the Light's default shadows.
                // Either way, Init later overwrites this with the stored ShadowType.
                if (d.shadowType == 0)
                {
                    light.shadows = LightShadows.None;
                }
                else if (d.shadowType == 1)
                {
                    light.shadows = LightShadows.Hard;
                }
                else if (d.shadowType == 2)
                {
                    light.shadows = LightShadows.Soft;
                }

                lightList.Add(light);
                lightObjectLoadedEvent.Invoke(obj);
            }

            // The count covers every light in lightList, including lights from an earlier call
            // that Clear has not removed.
            if (lightList.Count == 0)
            {
                avatarFallbackLight.SetActive(true);
            }
            else
            {
                avatarFallbackLight.SetActive(false);
            }
        }


        /// <summary>
        /// View-dependent directional light is outside of the Core Components scheme. 
        /// It can be set in the IxsaRa Advanced Lighting and Visualization Scene Setup (Lighting Tool Element). This light does not shift reflections on objects and does not affect light probe calculation. 
        /// It has however the advantage of lighting scenes from the perspective of the viewer leading to nicer looking VR experiences.
        /// </summary>
        private void ApplyViewDependentDirectionalLightSettingsFromDB()
        {
            SceneLightingSettings ls = SceneManager.instance.GetActiveSceneDescription().sceneLightingSettings;
            if (ls.viewDependentDirectionalLight)
            {
                // The angle is a pitch about the X axis only: 90 points the light straight down,
                // and 0 points it along the manager's forward axis.
                float angle = ls.viewDependentDirectionalLightAngle;

                Debug.Log("+++ Add ViewDependentDirectionalLight, Angle " + angle);
                // This light is not added to lightList, so shadow changes do not affect it; Clear
                // destroys it separately.
                GameObject obj = new GameObject("ViewDependentDirectionalLight");
                viewDependentLightObject = obj;
                obj.transform.rotation = Quaternion.Euler(angle, 0.0f, 0.0f);
                obj.transform.SetParent(this.transform, false);
                obj.AddComponent<Light>();
                Light light = obj.GetComponent<Light>();
                light.type = LightType.Directional;
                light.color = Color.white;
                light.intensity = 1.0f;
                light.shadows = LightShadows.None;

                obj.AddComponent<ViewDependentLight>();
            }
        }

        public void ApplyCameraBackgroundModeSettingsFromDB()
        {
            SceneLightingSettings ls = SceneManager.instance.GetActiveSceneDescription().sceneLightingSettings;
            // clearFlags 0 shows the default skymap and 1 a solid background colour; any other
            // value leaves the camera as it is.
            if (ls.clearFlags == 0)
            {
                SetCameraClearFlags(CameraClearFlags.Skybox);
                SetSkymapDefault();
            }
            else if (ls.clearFlags == 1)
            {
                SetCameraClearFlags(CameraClearFlags.SolidColor);
                SetBackgroundColor(ls.backgroundColor);
            }
        }

        /// <summary>
        /// Set CameraClearFlags have implicitly on effect whether the skybox or any other background is shown.
        /// The mode can for instance be changed to "Solid Color" with the option to set the background/clear color.
        /// </summary>
        public void SetCameraClearFlags(CameraClearFlags cameraClearFlags)
        {
            // This goes through ViewingSetupManager's viewing setup, whereas the background and
            // skymap methods go through the local user's viewing setup.
            ViewingSetupManager.instance.GetViewingSetup().SetCameraClearFlags(cameraClearFlags, true);
        }

        public void SetBackgroundColor(Color color)
        {
            ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();
            viewingSetup.SetBackgroundColor(color, true);
        }

        public void SetSkymap(string url, float yawAngle)
        {
            ViewingSetup _vs = UserManager.instance.GetLocalUser().GetViewingSetup();
            if (_vs != null)
            {
                // Only the file name is used as the key, so a url ending in textures/sky.jpg is
                // looked up as sky.jpg. If setting the skymap by name fails, the image is fetched
                // into the skymap cache and applied with the yaw angle once the callback runs; the
                // by-name call takes no yaw angle.
                string _fileName = System.IO.Path.GetFileName(url);
                if (!_vs.SetSkymap(_fileName))
                {
                    DataCacheManager.instance.GetImage(url, DataCacheManager.instance.skymapImageCachePath, _fileName, (Texture2D tex) => {
                        _vs.SetSkymap(_fileName, tex, yawAngle);
                    });
                }
            }
        }

        public void SetSkymapDefault()
        {
            ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();
            viewingSetup.SetSkymapDefault();
        }


        /// <summary>
        /// Reads the initial quality settings from Player Prefs or sets reasonable settings for the particular device.
        /// </summary>
        private void ReadInitialQualitySettings()
        {
            // Stored preferences come first. Without them, headset device types get cheaper
            // defaults (OFF, LOW, MSAA2x) than other devices (HARD, MEDIUM, MSAA4x). Each setter
            // writes its value back to PlayerPrefs, so later runs normally take the stored branch.
            if (PlayerPrefs.HasKey("ShadowType"))
            {
                SetShadowType((ShadowType)PlayerPrefs.GetInt("ShadowType"));
            }
            else if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.META_QUEST
                || UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.META_QUEST_BROWSER
                || UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.GENERIC_VR_GLASSES)
            {
                SetShadowType(ShadowType.OFF);
            }
            else
            {
                SetShadowType(ShadowType.HARD);
            }

            if (PlayerPrefs.HasKey("ShadowQuality"))
            {
                SetShadowQuality((ShadowQuality)PlayerPrefs.GetInt("ShadowQuality"));
            }
            else if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.META_QUEST
                || UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.META_QUEST_BROWSER
                || UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.GENERIC_VR_GLASSES)
            {
                SetShadowQuality(ShadowQuality.LOW);
            }
            else
            {
                SetShadowQuality(ShadowQuality.MEDIUM);
            }

            if (PlayerPrefs.HasKey("AntiAliasing"))
            {
                SetAntiAliasing((AntiAliasing)PlayerPrefs.GetInt("AntiAliasing"));
            }
            else if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.META_QUEST
                || UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.META_QUEST_BROWSER
                || UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.GENERIC_VR_GLASSES)
            {
                SetAntiAliasing(AntiAliasing.MSAA2x);
            }
            else
            {
                SetAntiAliasing(AntiAliasing.MSAA4x);
            }
        }

        public void SetShadowType(ShadowType shadowType)
        {
            // The value is stored even when lightList is empty, and it is persisted to PlayerPrefs
            // at the end of every call.
            this.shadowType = shadowType;

            foreach (Light l in lightList)
            {
                if (shadowType == ShadowType.OFF)
                {
                    l.shadows = LightShadows.None;
                }
                else if (shadowType == ShadowType.HARD)
                {
                    l.shadows = LightShadows.Hard;
                }
                else if (shadowType == ShadowType.SOFT)
                {
                    l.shadows = LightShadows.Soft;
                }
            }
            PlayerPrefs.SetInt("ShadowType", (int)shadowType);
        }

        public ShadowType GetShadowType()
        {
            return this.shadowType;
        }

        public void SetShadowQuality(ShadowQuality shadowQuality)
        {
           this.shadowQuality = shadowQuality;

            foreach (Light l in lightList)
            {
                // ULTRA maps to LightShadowResolution.VeryHigh. As with SetShadowType, only lights
                // already in lightList are affected.
                if (shadowQuality == ShadowQuality.LOW)
                {
                    l.shadowResolution = UnityEngine.Rendering.LightShadowResolution.Low;
                }
                else if (shadowQuality == ShadowQuality.MEDIUM)
                {
                    l.shadowResolution = UnityEngine.Rendering.LightShadowResolution.Medium;
                }
                else if (shadowQuality == ShadowQuality.HIGH)
                {
                    l.shadowResolution = UnityEngine.Rendering.LightShadowResolution.High;
                }
                else if (shadowQuality == ShadowQuality.ULTRA)
                {
                    l.shadowResolution = UnityEngine.Rendering.LightShadowResolution.VeryHigh;
                }
            }
            PlayerPrefs.SetInt("ShadowQuality", (int)shadowQuality);
        }

        public ShadowQuality GetShadowQuality()
        {
            return shadowQuality;
        }

        public void SetAntiAliasing(AntiAliasing antiAliasing)
        {

            if (antiAliasing == AntiAliasing.OFF)
            {
                QualitySettings.antiAliasing = 0;
            }
            else if (antiAliasing == AntiAliasing.MSAA2x)
            {
                QualitySettings.antiAliasing = 2;
            }
            if (antiAliasing == AntiAliasing.MSAA4x)
            {
                QualitySettings.antiAliasing = 4;
            }
            if (antiAliasing == AntiAliasing.MSAA8x)
            {
                QualitySettings.antiAliasing = 8;
            }
            PlayerPrefs.SetInt("AntiAliasing", (int)antiAliasing);
        }

        public AntiAliasing GetAntiAliasing()
        {
            // This reads the live QualitySettings value rather than a cached field. Any count
            // other than 0, 2, 4 or 8 reports OFF.
            if (QualitySettings.antiAliasing == 0)
            {
                return AntiAliasing.OFF;
            }
            else if (QualitySettings.antiAliasing == 2)
            {
                return AntiAliasing.MSAA2x;
            }
            else if (QualitySettings.antiAliasing == 4)
            {
                return AntiAliasing.MSAA4x;
            }
            else if (QualitySettings.antiAliasing == 8)
            {
                return AntiAliasing.MSAA8x;
            }
            return AntiAliasing.OFF;
        }
    }
}
