/*
 * Binds a settings board's controls to application-wide managers and to the local user's viewing
 * setup. Update calls SetInitialeValues once, when the inherited initialize flag is set. That
 * method finds each child control by name, routes its change events to manager setters, subscribes
 * to the managers' change events so the controls follow outside changes, and then seeds every
 * control from current state. The camera sliders write FoV, near clip and far clip to the viewing
 * setup, and the far clip also goes to the navigation platform. The system-controls volume is kept
 * in PlayerPrefs under "SettingsMenuVolume".
 */
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
//IxsaRa
using IxsaRa.Utility;
using IxsaRa.Core;
using static IxsaRa.Utility.Utility;
using IxsaRa.AudioContent;
using IxsaRa.Navigation;
using IxsaRa.UI;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.OldUI
{
    public class GeneralSettingsPanel : SettingsPanel
    {
        /// <summary>
        /// Bounds copied onto the near and far plane sliders in SetInitialeValues, so they limit
        /// what the user can pick. Changing them after initialization has no effect on the sliders.
        /// </summary>
        public float minNearPlaneValue = 0.01f;
        public float maxNearPlaneValue = 0.3f;
        public float minFarPlaneValue = 5.0f;
        public float maxFarPlaneValue = 1000.0f;

        /// <summary>
        /// Shows the multi-line version string that UpdateModuleVersionTexts builds.
        /// </summary>
        private UIText text_ModuleVersions;

        // Original UI Elements
        private Button button_OpenPerformanceTool = null;
        /// <summary>
        /// Each control is looked up by child name in SetInitialeValues and stays null until then.
        /// </summary>
        private Toggle toggle_fadeAvatars = null;
        private Toggle toggle_GuiVisibility;
        private Button button_ResetObjects = null;
        private UIText text_TargetFPS;
        private Slider slider_TargetFPS;

        private UISlider uiSlider_FoV;
        private Slider slider_FoV;

        private UISlider uiSlider_nearPlane;
        private Slider slider_nearPlane;

        private UISlider uiSlider_farPlane;
        private Slider slider_farPlane;

        /// <summary>
        /// The one performance tool instance spawned by OpenPerformanceTool, or null if none is
        /// open.
        /// </summary>
        private GameObject performanceTool;
        private UISlider uiSlider_SettingsMenuVolume = null;
        private Slider slider_SettingsMenuVolume = null;

        private UISlider uiSlider_SceneContentVolume = null;
        private Slider slider_SceneContentVolume = null;

        private UIToggle labelsVisibilityOff;
        private UIToggle labelsVisibilityOn;
        private UIToggle labelsVisibilitySizeDependance;

        private UIToggle contentFramesVisibilityOff;
        private UIToggle contentFramesVisibilityOn;
        private UIToggle contentFramesVisibilitySizeDependance;

        /// <summary>
        /// Must be assigned for initialization to run. The UIAudioSourceManager on its GameObject,
        /// if any, drives the system-controls volume.
        /// </summary>
        public UIBoard uiBoard;

        /// <summary>
        /// If unset, the performance tool button only closes an open tool and spawns nothing.
        /// </summary>
        [SerializeField]
        private GameObject performanceToolPrefab;

        private void Awake()
        {
        }

        private void Update()
        {
            // Clearing the flag right after the call matters: running SetInitialeValues again
            // would add every listener a second time, so each change would reach the managers
            // twice.
            if (this.initialize)
            {
                this.SetInitialeValues();
                this.initialize = false;
            }
        }

        protected override void SetInitialeValues()
        {
            // Fetched once. It decides whether the FoV slider is interactable and supplies the
            // camera values seeded further down.
            ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();

            text_ModuleVersions = FindRecursive(gameObject, "Text_ModuleVersions").GetComponent<UIText>();

            button_OpenPerformanceTool = FindRecursive(this.gameObject, "Button_OpenPerformanceTool").GetComponent<Button>();
            button_OpenPerformanceTool.onClick.AddListener(OpenPerformanceTool);

            toggle_GuiVisibility = FindRecursive(this.gameObject, "Toggle_GuiVisibility").GetComponent<Toggle>();
            toggle_GuiVisibility.onValueChanged.AddListener(OnGuiVisibilityToggleValueChanged);
            ApplicationManager.instance.guiVisibilityChangedEvent.AddListener(OnGuiVisibilityChanged);

            toggle_fadeAvatars = FindRecursive(this.gameObject, "Toggle_FadeAvatars").GetComponent<Toggle>();
            toggle_fadeAvatars.onValueChanged.AddListener(OnFadeAvatarsToggleValueChanged);
            AvatarManager.instance.fadeActiveChangedEvent.AddListener(OnFadeAvatarsChanged);

            button_ResetObjects = FindRecursive(this.gameObject, "Button_ResetObjects").GetComponent<Button>();
            button_ResetObjects.onClick.AddListener(ResetObjectsButtonOnClick);

            labelsVisibilityOff = FindRecursive(this.gameObject, "Toggle_LabelsOff").GetComponent<UIToggle>();
            // The three label toggles act like a radio group. Each listener acts only when its
            // toggle turns on, so the toggle being switched off sends nothing and the manager
            // receives exactly one state per selection.
            labelsVisibilityOff.GetComponent<Toggle>().onValueChanged.AddListener((state) =>
            {
                if (state)
                {
                    LabelAnnotationsManager.instance.SetVisibilityState(AnnotationsManager.VisibilityState.Off);
                }

            });
            labelsVisibilityOn = FindRecursive(this.gameObject, "Toggle_LabelsOn").GetComponent<UIToggle>();
            labelsVisibilityOn.GetComponent<Toggle>().onValueChanged.AddListener((state) =>
            {
                if (state)
                {
                    LabelAnnotationsManager.instance.SetVisibilityState(AnnotationsManager.VisibilityState.On);

                }

            });
            labelsVisibilitySizeDependance = FindRecursive(this.gameObject, "Toggle_LabelsSizeDependent").GetComponent<UIToggle>();
            labelsVisibilitySizeDependance.GetComponent<Toggle>().onValueChanged.AddListener((state) =>
            {
                if (state)
                {
                    LabelAnnotationsManager.instance.SetVisibilityState(AnnotationsManager.VisibilityState.SizeDependent);
                }

            });
            // The toggles are seeded from the manager's current state before the manager's event
            // is subscribed. SetLabelsVisibilityState uses SetIsOnWithoutNotify, so reflecting a
            // manager change never calls the manager again.
            SetLabelsVisibilityState(LabelAnnotationsManager.instance.GetVisibilityState());
            LabelAnnotationsManager.instance.visibilityChange.AddListener((state) =>
            {
                SetLabelsVisibilityState(state);
            });


            // Same radio-style wiring as the labels, aimed at ContentFramesManager.
            contentFramesVisibilityOff = FindRecursive(this.gameObject, "Toggle_ContentFramesOff").GetComponent<UIToggle>();
            contentFramesVisibilityOff.GetComponent<Toggle>().onValueChanged.AddListener((state) =>
            {
                if (state)
                {
                    ContentFramesManager.instance.SetVisibilityState(AnnotationsManager.VisibilityState.Off);
                }

            });
            contentFramesVisibilityOn = FindRecursive(this.gameObject, "Toggle_ContentFramesOn").GetComponent<UIToggle>();
            contentFramesVisibilityOn.GetComponent<Toggle>().onValueChanged.AddListener((state) =>
            {
                if (state)
                {
                    ContentFramesManager.instance.SetVisibilityState(AnnotationsManager.VisibilityState.On);

                }

            });
            contentFramesVisibilitySizeDependance = FindRecursive(this.gameObject, "Toggle_ContentFramesSizeDependent").GetComponent<UIToggle>();
            contentFramesVisibilitySizeDependance.GetComponent<Toggle>().onValueChanged.AddListener((state) =>
            {
                if (state)
                {
                    ContentFramesManager.instance.SetVisibilityState(AnnotationsManager.VisibilityState.SizeDependent);
                }

            });
            SetContentFramesVisibilityState(ContentFramesManager.instance.GetVisibilityState());
            ContentFramesManager.instance.visibilityChange.AddListener((state) =>
            {
                SetContentFramesVisibilityState(state);
            });

            uiSlider_FoV = FindRecursive(this.gameObject, "Slider_FoV").GetComponent<UISlider>();
            slider_FoV = FindRecursive(uiSlider_FoV.gameObject, "Slider").GetComponent<Slider>();
            // HMD and Mono setups lock the slider for the user, but its listener is still attached
            // and its value is still seeded from the viewing setup below.
            if (viewingSetup.deviceType == ViewingSetup.DeviceType.HMD || viewingSetup.deviceType == ViewingSetup.DeviceType.Mono)
            {
                slider_FoV.interactable = false;
            }
            slider_FoV.onValueChanged.AddListener(FoVOnValueChangedEvent);

            uiSlider_nearPlane = FindRecursive(this.gameObject, "Slider_nearPlane").GetComponent<UISlider>();
            slider_nearPlane = FindRecursive(uiSlider_nearPlane.gameObject, "Slider").GetComponent<Slider>();
            // adapt possible nearplane value
            slider_nearPlane.minValue = minNearPlaneValue;
            slider_nearPlane.maxValue = maxNearPlaneValue;
            slider_nearPlane.onValueChanged.AddListener(NearPlaneOnValueChangedEvent);

            uiSlider_farPlane = FindRecursive(this.gameObject, "Slider_farPlane").GetComponent<UISlider>();
            slider_farPlane = FindRecursive(uiSlider_farPlane.gameObject, "Slider").GetComponent<Slider>();
            slider_farPlane.minValue = minFarPlaneValue;
            slider_farPlane.maxValue = maxFarPlaneValue;
            slider_farPlane.onValueChanged.AddListener(FarPlaneOnValueChangedEvent);

            UpdateModuleVersionTexts();

            // The listeners are already attached, so assigning isOn calls the manager setter only
            // when the value actually changes. A Toggle does not fire when assigned its current
            // value, so the echo back from the manager's event ends there.
            if (ApplicationManager.instance.guiVisibilityFlag)
            {
                toggle_GuiVisibility.isOn = true;
            }
            else
            {
                toggle_GuiVisibility.isOn = false;
            }

            if (AvatarManager.instance.GetFadeActive())
            {
                toggle_fadeAvatars.isOn = true;
            }
            else
            {
                toggle_fadeAvatars.isOn = false;
            }


            // A slider assigned its current value raises no change event, so the label would stay
            // blank. When equal (for example both at 60), the text is written directly. Otherwise
            // the assignment fires FoVOnValueChangedEvent, which updates the text and writes the
            // same FoV back to the viewing setup.
            if (viewingSetup.GetFoV() == slider_FoV.value)
            {
                UpdateFoVText(slider_FoV.value);
            }
            else
            {
                slider_FoV.value = viewingSetup.GetFoV();
            }

            // Same equal-or-assign split as FoV; the other branch hands the value to the UISlider
            // wrapper.
            if (viewingSetup.GetNearClip() == slider_nearPlane.value)
            {
                UpdateNearPlaneText(slider_nearPlane.value);
            }
            else
            {
                uiSlider_nearPlane.SetValue(viewingSetup.GetNearClip());
            }

            if (viewingSetup.GetFarClip() == slider_farPlane.value)
            {
                UpdateFarPlaneText(slider_farPlane.value);
            }
            else
            {
                uiSlider_farPlane.SetValue(viewingSetup.GetFarClip());
            }


            uiSlider_SettingsMenuVolume = FindRecursive(this.gameObject, "Slider_SettingsMenuVolume").GetComponent<UISlider>();
            slider_SettingsMenuVolume = FindRecursive(uiSlider_SettingsMenuVolume.gameObject, "Slider").GetComponent<Slider>();
            // Without a UIAudioSourceManager on the board the slider is disabled and no volume or
            // audio registration takes place. The label is still filled in below.
            if (this.uiBoard.gameObject.GetComponent<UIAudioSourceManager>() != null)
            {
                slider_SettingsMenuVolume.onValueChanged.AddListener(this.uiBoard.gameObject.GetComponent<UIAudioSourceManager>().UpdateVolume);
                // UpdateVolume is called explicitly because SetValue raises no event when the
                // stored volume equals the slider's current value. The PlayerPrefs-writing text
                // listener is only attached after this restore.
                if (PlayerPrefs.HasKey("SettingsMenuVolume"))
                {
                    float volume = PlayerPrefs.GetFloat("SettingsMenuVolume");
                    this.uiSlider_SettingsMenuVolume.SetValue(volume);
                    this.uiBoard.gameObject.GetComponent<UIAudioSourceManager>().UpdateVolume(volume);
                }
                slider_SettingsMenuVolume.onValueChanged.AddListener(UpdateSystemControlVolumeText);
                this.RegisterUIElementsAudioManager();
            }
            else
            {
                slider_SettingsMenuVolume.interactable = false;
            }
            // Runs in both branches, so it also writes the slider's current value to the
            // "SettingsMenuVolume" key when the slider is disabled.
            UpdateSystemControlVolumeText(slider_SettingsMenuVolume.value);


            uiSlider_SceneContentVolume = FindRecursive(this.gameObject, "Slider_SceneContentVolume").GetComponent<UISlider>();
            slider_SceneContentVolume = FindRecursive(uiSlider_SceneContentVolume.gameObject, "Slider").GetComponent<Slider>();
            // Seeded without notification so that initialization does not call
            // SetSceneContentVolume. The label is filled in by hand, and the listener is attached
            // only afterwards.
            slider_SceneContentVolume.SetValueWithoutNotify(AudioContentManager.instance.GetSceneContentVolume());
            UpdateSceneContentVolumeText(AudioContentManager.instance.GetSceneContentVolume());
            slider_SceneContentVolume.onValueChanged.AddListener(SceneContentVolumeValueChangedEvent);

        }

        /// <summary>
        /// Every change is persisted immediately. The value is shown as a rounded percentage, for
        /// example 0.456 → "46%".
        /// </summary>
        private void UpdateSystemControlVolumeText(float value)
        {
            PlayerPrefs.SetFloat("SettingsMenuVolume", value);
            this.uiSlider_SettingsMenuVolume.SetText(string.Format("Volume System Controls: {0}%", Mathf.Round(value * 100)));
        }

        /// <summary>
        /// Searches inactive children too. Each NetworkHierarchyObject is locked only once its
        /// registered event fires, not immediately.
        /// </summary>
        private void LockUIElements()
        {
            //lock all ownable UI Elements
            foreach (TelneMex.NetworkHierarchyObject networkHierarchyObjectScript in transform.GetComponentsInChildren<TelneMex.NetworkHierarchyObject>(true).ToList())
            {
                networkHierarchyObjectScript.registered.AddListener(() =>
                {
                    LockUIElement(networkHierarchyObjectScript);
                });
            }
        }

        private void RegisterUIElementsAudioManager()
        {
            // Includes inactive children, so controls hidden at this moment also get the board's
            // audio source manager.
            foreach (UIInteractable uiInteractableScript in this.gameObject.GetComponentsInChildren<UIInteractable>(true))
            {
                uiInteractableScript.RegisterAudioSourceManager(this.uiBoard.gameObject.GetComponent<UIAudioSourceManager>());
            }
        }

        private void LockUIElement(TelneMex.NetworkHierarchyObject networkHierarchyObject)
        {
            networkHierarchyObject.TakeOwnership();
            networkHierarchyObject.Lock();
        }

        private void SceneContentVolumeValueChangedEvent(float value)
        {
            AudioContentManager.instance.SetSceneContentVolume(value);
            UpdateSceneContentVolumeText(value);
        }

        private void UpdateSceneContentVolumeText(float value)
        {
            uiSlider_SceneContentVolume.SetText(string.Format("Volume Scene Content: {0}%", Mathf.Round(value * 100)));
        }

        /// <summary>
        /// Each module line is added only when its runtime component is enabled. When both the
        /// Nexus and GLoD paths have PVS enabled, two "IxsaRa-PVS" lines appear.
        /// </summary>
        private void UpdateModuleVersionTexts()
        {
            string text = string.Format("IxsaRa: {0}", ApplicationManager.instance.GetApplicationNameAndVersion());
            if (NexusLoaderManager.instance.loader.enabled)
            {
                text += string.Format("\nIxsaRa-Nexus: {0}", NexusLoaderManager.instance.loader.GetModuleVersion());
                if (NexusLoaderManager.instance.pvsRuntime.enabled)
                {
                    text += string.Format("\nIxsaRa-PVS: {0}", NexusLoaderManager.instance.pvsRuntime.GetModuleVersion());
                }
            }

            if (GLoDLoaderManager.instance.glodRuntime.enabled)
            {
                // Writes the fixed text "x.x" rather than a version queried from the runtime.
                text += string.Format("\nIxsaRa-GLBStreamer: {0}", "x.x");
                if (GLoDLoaderManager.instance.pvsRuntime.enabled)
                {
                    text += string.Format("\nIxsaRa-PVS: {0}", GLoDLoaderManager.instance.pvsRuntime.GetModuleVersion());
                }
            }

            Debug.Log(text_ModuleVersions + "--" + text);
            text_ModuleVersions.SetText(text);
        }

        private void SetLabelsVisibilityState(AnnotationsManager.VisibilityState state)
        {
            // The default branch covers SizeDependent and any other state. Only the matching
            // toggle is switched on, without notification, so the manager is not called back.
            switch (state)
            {
                case AnnotationsManager.VisibilityState.Off:
                    labelsVisibilityOff.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
                    break;
                case AnnotationsManager.VisibilityState.On:
                    labelsVisibilityOn.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
                    break;
                default:
                    labelsVisibilitySizeDependance.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
                    break;
            }

        }

        private void SetContentFramesVisibilityState(AnnotationsManager.VisibilityState state)
        {
            switch (state)
            {
                case AnnotationsManager.VisibilityState.Off:
                    contentFramesVisibilityOff.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
                    break;
                case AnnotationsManager.VisibilityState.On:
                    contentFramesVisibilityOn.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
                    break;
                default:
                    contentFramesVisibilitySizeDependance.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
                    break;
            }

        }

        /// <summary>
        /// Each click closes any open tool and spawns a fresh one, so at most one instance is
        /// tracked at a time.
        /// </summary>
        private void OpenPerformanceTool()
        {
            if (performanceTool != null)
            {
                performanceTool.GetComponent<PerformanceTool>().CloseTool();
                performanceTool = null;
            }

            if (performanceToolPrefab == null)
            {
                return;
            }

            // Spawned without a parent, so its local position equals its world position. It takes
            // the panel's pose and is then shifted 0.6 units along its own right axis, beside the
            // panel.
            performanceTool = Instantiate(performanceToolPrefab);
            performanceTool.transform.position = transform.position;
            performanceTool.transform.rotation = transform.rotation;
            performanceTool.transform.localPosition += performanceTool.transform.right * 0.6f;
        }

        /// <summary>
        /// Assigns with notification. If the value differs, OnGuiVisibilityToggleValueChanged runs
        /// and sends the same flag back to ApplicationManager.
        /// </summary>
        private void OnGuiVisibilityChanged(bool flag)
        {
            toggle_GuiVisibility.isOn = flag;
        }

        private void OnGuiVisibilityToggleValueChanged(bool flag)
        {
            ApplicationManager.instance.EnableGuiVisibility(flag);
        }

        private void OnFadeAvatarsToggleValueChanged(bool flag)
        {
            AvatarManager.instance.SetFadeActive(flag);
        }

        private void OnFadeAvatarsChanged(bool flag)
        {
            toggle_fadeAvatars.isOn = flag;
        }

        private void ResetObjectsButtonOnClick()
        {
            // Runs on every click of the reset button found during initialization.
            ObjectDraggingManager.instance.ResetDraggableObjects();
        }

        private void TargetFPSOnValueChangedEvent(float value)
        {
            UpdateTargetFPSText(value);
            // The cast truncates, so a slider value of 59.9 sets 59.
            ApplicationManager.instance.SetTargetFPS((int)value);
        }

        private void UpdateTargetFPSText(float value)
        {
            // If text_TargetFPS is not set, only the label is skipped; the caller still passes the
            // value to ApplicationManager.
            if (text_TargetFPS)
            {
                text_TargetFPS.SetText(string.Format("TargetFPS: {0:0}", (int)value));
            }
        }

        private void VSyncCountOnValueChangedEvent(float value)
        {
            UpdateVSyncCountText(value);
            ApplicationManager.instance.SetVSyncCount((int)value);
        }

        private void UpdateVSyncCountText(float value)
        {
            // Shares the text_TargetFPS label with the target FPS display, so whichever handler
            // runs last decides the label.
            if (text_TargetFPS)
            {
                text_TargetFPS.SetText(string.Format("VSync Count: {0:0}", (int)value));
            }
        }

        private void FoVOnValueChangedEvent(float value)
        {
            UpdateFoVText(value);
            UserManager.instance.GetLocalUser().GetViewingSetup().SetFoV(value);
        }

        private void UpdateFoVText(float value)
        {
            // The uint cast truncates before formatting, so 72.8 displays as "72".
            uiSlider_FoV.SetText(string.Format("FOV [°]: {0:0}", (uint)value));
        }

        private void NearPlaneOnValueChangedEvent(float value)
        {
            UpdateNearPlaneText(value);
            UserManager.instance.GetLocalUser().GetViewingSetup().SetNearClip(value);
        }

        private void UpdateNearPlaneText(float value)
        {
            // Shows up to two decimals and drops trailing zeros, for example 0.3 → "0.3".
            uiSlider_nearPlane.SetText(string.Format("Near Plane [m]: {0:0.##}", value));
        }

        private void FarPlaneOnValueChangedEvent(float value)
        {
            UpdateFarPlaneText(value);
            // The far clip goes to the navigation platform's NavigationBaseClass and to the
            // viewing setup; the near clip and FoV go only to the viewing setup.
            NavigationInitializer.instance.GetNavigationPlatform().GetComponent<NavigationBaseClass>().SetFarClip(value);
            UserManager.instance.GetLocalUser().GetViewingSetup().SetFarClip(value);
        }

        private void UpdateFarPlaneText(float value)
        {
            uiSlider_farPlane.SetText(string.Format("Far Plane [m]: {0:0.##}", value));
        }


    }
}
