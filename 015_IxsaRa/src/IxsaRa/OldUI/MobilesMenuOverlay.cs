/*
 * Drives a mobile menu overlay that slides a panel in and out, pages through groups of buttons,
 * and keeps at most one of six tools on the local user's first interaction origin switched on
 * through the menu. Start finds the tools and named child objects, hooks each button to a
 * navigation, sharing, AR or tool action, and subscribes to scale changes and to each tool's
 * enable event. Tool buttons go through ToggleTool and EnableTool, which keep activeTool. The
 * tools' enableEvent then reaches OnToolEnableEvent, which colours the matching button and raises
 * blockNavigationEvent. Paging to another button group, or starting the hide slide, first switches
 * the active tool off.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.Utility;
using IxsaRa.ViewingSetupModule;

using UnityEngine.Events;

namespace IxsaRa.OldUI
{
    public class MobilesMenuOverlay : MonoBehaviour
    {
        /// <summary>
        /// Groups shown one at a time; activeButtonGroupIdx indexes this list, and an empty list
        /// leaves every group hidden.
        /// </summary>
        public List<GameObject> buttonGroups;

        /// <summary>
        /// Kept so a running slide can be stopped before a new one starts.
        /// </summary>
        private IEnumerator animateMenuOverlayCoroutine;

        // members
        private enum OverlayState
        {
            INACTIVE,
            ANIMATION,
            ACTIVE
        }
        /// <summary>
        /// Starts as INACTIVE, the enum's first value; IsActive and IsInactive both return false
        /// while it is ANIMATION.
        /// </summary>
        private OverlayState overlayState;
        private GameObject panel;
        private TMP_Text text_ScaleLevel;

        private int activeButtonGroupIdx;

        /// <summary>
        /// The tool switched on through this menu, or null; EnableTool sets it, and EnableTool or
        /// OnToolEnableEvent clears it.
        /// </summary>
        private ToolBaseClass activeTool;
        
        private RayPointerTool rayPointerTool;
        private ScribbleTool scribbleTool;
        private FlashlightTool flashlightTool;
        private MeasurementTool measurementTool;
        private SceneSelectionTool sceneSelectionTool;
        private SettingsTool settingsTool;
        
        /// <summary>
        /// Button of the tool reported as enabled, coloured as selected until that tool reports it
        /// was disabled.
        /// </summary>
        private Button activeToolButton;
        private Button button_RayPointerTool;
        private Button button_ScribbleTool;
        private Button button_FlashlightTool;
        private Button button_MeasurementTool;
        private Button button_SceneSelectionTool;
        private Button button_SettingsTool;

        private Button button_ARAnchoring;
        private Button button_ARNavigation;

        /// <summary>
        /// Raised with true when the ray pointer, scribble, flashlight or measurement tool is
        /// reported enabled, and with false when one of them is reported disabled; scene selection
        /// and settings never raise it.
        /// </summary>
        public UnityEvent<bool> blockNavigationEvent = new UnityEvent<bool>(); 

        /// <summary>
        /// Carries the horizontal component of pointer movement over the scale input element.
        /// </summary>
        public UnityEvent<float> scaleInputEvent = new UnityEvent<float>();

        public UnityEvent onetimeNavigationInviteEvent = new UnityEvent();

        /// <summary>
        /// Each of the six tools is taken from interaction origin 0 of the local user's viewing
        /// setup and reports its enable state to OnToolEnableEvent.
        /// </summary>
        void Start()
        {
            // 1) Tools Groups
            rayPointerTool = UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(0).GetComponent<RayPointerTool>();
            rayPointerTool.enableEvent.AddListener(OnToolEnableEvent);

            scribbleTool = UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(0).GetComponent<ScribbleTool>();
            scribbleTool.enableEvent.AddListener(OnToolEnableEvent);

            flashlightTool = UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(0).GetComponent<FlashlightTool>();
            flashlightTool.enableEvent.AddListener(OnToolEnableEvent);

            measurementTool = UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(0).GetComponent<MeasurementTool>();
            measurementTool.enableEvent.AddListener(OnToolEnableEvent);

            sceneSelectionTool = UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(0).GetComponent<SceneSelectionTool>();
            sceneSelectionTool.enableEvent.AddListener(OnToolEnableEvent);

            settingsTool = UserManager.instance.GetLocalUser().GetViewingSetup().GetInteractionOrigin(0).GetComponent<SettingsTool>();
            settingsTool.enableEvent.AddListener(OnToolEnableEvent);

            //2) Menu Overlay
            panel = Utility.Utility.FindRecursive(this.gameObject, "Panel");
            // The overlay starts hidden, matching the INACTIVE state it begins in.
            panel.SetActive(false);

            // Child objects looked up by name from here on are optional: when one is missing, its
            // button stays unwired and its field stays null.
            GameObject go = Utility.Utility.FindRecursive(this.gameObject, "Text_ScaleLevel");
            if(go != null)
            {
                text_ScaleLevel = go.GetComponent<TMP_Text>();
            }

            // button groups buttons
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_PriorGroup");
            if (go != null)
            {
                // Steps back one group, wrapping from the first group to the last.
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    ToggleActveButtonGroup(-1);
                });
            }
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_NextGroup");
            if (go != null)
            {
                // Steps forward one group, wrapping from the last group to the first.
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    ToggleActveButtonGroup(1);
                });
            }
            // button group 1 navigation
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_ScaleInput");
            if (go != null)
            {
                // Pointer movement over this element, not clicks, drives scaling through
                // OnScaleButtonPointerMove.
                go.GetComponent<UIElementActivityHandler>().onPointerMove.AddListener(OnScaleButtonPointerMove);
            }

            go = Utility.Utility.FindRecursive(this.gameObject, "Button_SnapTo1To1Scale");
            if (go != null)
            {
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The extension is looked up on every click, so when the platform lacks it the
                    // button does nothing; the two buttons below behave the same way.
                    NavigationPlatformPoseSetterExtension ext = NavigationInitializer.instance.GetNavigationPlatform().GetComponent<NavigationPlatformPoseSetterExtension>();
                    if (ext != null)
                    {
                        ext.SnapTo1To1Scale();
                    }
                });
            }

            go = Utility.Utility.FindRecursive(this.gameObject, "Button_ResetToSceneCenter");
            if (go != null)
            {
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    NavigationPlatformPoseSetterExtension ext = NavigationInitializer.instance.GetNavigationPlatform().GetComponent<NavigationPlatformPoseSetterExtension>();
                    if (ext != null)
                    {
                        ext.SnapToSceneCenter();
                    }
                });
            }

            go = Utility.Utility.FindRecursive(this.gameObject, "Button_ResetToGlobalNavOrigin");
            if (go != null)
            {
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    NavigationPlatformPoseSetterExtension ext = NavigationInitializer.instance.GetNavigationPlatform().GetComponent<NavigationPlatformPoseSetterExtension>();
                    if (ext != null)
                    {
                        ext.SnapToHomePose();
                    }
                });
            }

            // button group 2 sharing
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_Invite");
            if (go != null)
            {
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    onetimeNavigationInviteEvent.Invoke();
                });
            }

            // button group 3 tools
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_RayPointerTool");
            if (go != null)
            {
                button_RayPointerTool = go.GetComponent<Button>();
                button_RayPointerTool.onClick.AddListener(() =>
                {
                    ToggleTool(rayPointerTool);
                });
            }
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_ScribbleTool");
            if (go != null)
            {
                button_ScribbleTool = go.GetComponent<Button>();
                button_ScribbleTool.onClick.AddListener(() =>
                {
                    ToggleTool(scribbleTool);
                });
            }
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_FlashlightTool");
            if (go != null)
            {
                button_FlashlightTool = go.GetComponent<Button>();
                button_FlashlightTool.onClick.AddListener(() =>
                {
                    ToggleTool(flashlightTool);
                });
            }
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_MeasurementTool");
            if (go != null)
            {
                button_MeasurementTool = go.GetComponent<Button>();
                button_MeasurementTool.onClick.AddListener(() =>
                {
                    ToggleTool(measurementTool);
                });
            }
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_SceneSelectionTool");
            if (go != null)
            {
                button_SceneSelectionTool = go.GetComponent<Button>();
                button_SceneSelectionTool.onClick.AddListener(() =>
                {
                    ToggleTool(sceneSelectionTool);
                });
            }
            go = Utility.Utility.FindRecursive(this.gameObject, "Button_SettingsTool");
            if (go != null)
            {
                button_SettingsTool = go.GetComponent<Button>();
                button_SettingsTool.onClick.AddListener(() =>
                {
                    ToggleTool(settingsTool);
                });
            }

            go = Utility.Utility.FindRecursive(this.gameObject, "Button_ARAnchor");
            if (go != null)
            {
                button_ARAnchoring = go.GetComponent<Button>();
                // Starts disabled; the listener below makes it clickable only while the navigation
                // base reports AR navigation support as on.
                button_ARAnchoring.interactable = false;
                button_ARAnchoring.onClick.AddListener(() =>
                {
                    TrackingSpaceRegistrationMobile tsrm = UserManager.instance.GetLocalUser().GetViewingSetup().GetComponentInChildren<TrackingSpaceRegistrationMobile>();
                    if(tsrm != null)
                    {
                        tsrm.TryResetARTrackingSpace();
                    }
                });

                NavigationBaseClass navBase = UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().GetComponent<NavigationBaseClass>();
                if (navBase != null)
                {
                    navBase.arNavigationSupportFlagStateChangedEvent.AddListener((bool flag)=>
                    {
                        if (flag)
                        {
                            button_ARAnchoring.interactable = true;
                        }
                        else
                        {
                            button_ARAnchoring.interactable = false;
                        }
                    });
                }
            }

            go = Utility.Utility.FindRecursive(this.gameObject, "Button_ARNavigation");
            if (go != null)
            {
                button_ARNavigation = go.GetComponent<Button>();
                button_ARNavigation.onClick.AddListener(() =>
                {
                    NavigationBaseClass navBase = UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().GetComponent<NavigationBaseClass>();
                    if (navBase != null)
                    {
                        // Flips the support flag, then reads it back, so the button colour shows
                        // the state that actually resulted.
                        navBase.EnableARNavigationSupport(!navBase.arNavigationSupportFlag);
                        if (navBase.arNavigationSupportFlag)
                        {
                            button_ARNavigation.image.color = MenuManager.instance.GetActiveMenuStyle().itemSelectedColor;
                        }
                        else
                        {
                            button_ARNavigation.image.color = MenuManager.instance.GetActiveMenuStyle().itemNormalColor;
                        }
                    }
                });
            }

            // Every scale change rewrites the scale label through UpdateScaleText.
            UserManager.instance.GetLocalUser().GetNavigationPlatform().navScaleChangedEvent.AddListener(UpdateScaleText);

            // Only the first group is visible at start.
            SetActiveButtonGroup(0);
        }

        public bool IsActive()
        {
            return overlayState == OverlayState.ACTIVE;
        }
        public bool IsInactive()
        {
            return overlayState == OverlayState.INACTIVE;
        }
        /// <summary>
        /// dir 1 slides the panel away and ends INACTIVE; dir -1 slides it in and ends ACTIVE.
        /// Calls made while a slide runs are ignored, and hiding switches off the active tool
        /// first.
        /// </summary>
        public void StartMenuOverlayAnimation(int dir, float duration)
        {
            if (overlayState == OverlayState.ANIMATION)
                return;

            // Entering ANIMATION makes the panel visible, so the slide can be seen in either
            // direction.
            SetMenuOverlayMode(OverlayState.ANIMATION);

            //disable tool if the menu overlay is deactivated
            if (activeTool != null && dir == 1)
            {
                EnableTool(false, activeTool);
            }

            if (animateMenuOverlayCoroutine != null)
            {
                StopCoroutine(animateMenuOverlayCoroutine);
            }
            animateMenuOverlayCoroutine = AnimateMenuOverlay(dir, duration);
            StartCoroutine(animateMenuOverlayCoroutine);
        }
        /// <summary>
        /// t grows from 0 to 1 over the duration: with 0.5 s and 0.1 s elapsed, timeLeft is 0.4 and
        /// t is 0.2. The last pass runs with timeLeft below zero, giving t above 1, which
        /// Vector2.Lerp clamps to the end position.
        /// </summary>
        IEnumerator AnimateMenuOverlay(int dir, float timeLeft)
        {
            float _duration = timeLeft;
            while (timeLeft >= 0.0f)
            {
                timeLeft -= Time.deltaTime;
                float t = 1.0f - timeLeft / _duration;

                if (dir == 1)
                {                    
                    panel.GetComponent<RectTransform>().anchoredPosition = Vector2.Lerp(new Vector2(0.0f, -90.0f), new Vector2(0.0f, 90.0f), t);
                }
                else if (dir == -1)
                {
                    panel.GetComponent<RectTransform>().anchoredPosition = Vector2.Lerp(new Vector2(0.0f, 90.0f), new Vector2(0.0f, -90.0f), t);
                }
                yield return null;
            }

            // The final state and position are set explicitly, so the panel ends exactly at y 90
            // when hidden or y -90 when shown, whatever the frame timing was.
            if (dir == 1)
            {
                SetMenuOverlayMode(OverlayState.INACTIVE);
                panel.GetComponent<RectTransform>().anchoredPosition = new Vector2(0.0f, 90.0f);
            }
            else if (dir == -1)
            {
                SetMenuOverlayMode(OverlayState.ACTIVE);
                panel.GetComponent<RectTransform>().anchoredPosition = new Vector2(0.0f, -90.0f);
            }
        }
        /// <summary>
        /// Panel visibility follows the state: shown in ANIMATION and ACTIVE, hidden in INACTIVE.
        /// </summary>
        private void SetMenuOverlayMode(OverlayState state)
        {
            overlayState = state;
            switch (overlayState)
            {
                case OverlayState.ANIMATION:
                    panel.SetActive(true);
                    break;
                case OverlayState.ACTIVE:
                    panel.SetActive(true);
                    break;
                case OverlayState.INACTIVE:
                    panel.SetActive(false);
                    break;
                default:
                    break;
            }
        }

        // Button groups
        private void ToggleActveButtonGroup(int increment)
        {
            // Wraps both ways: with three groups, index 0 minus 1 gives -1, which becomes 2, and
            // index 2 plus 1 gives 3, which becomes 0.
            int newIdx = activeButtonGroupIdx + increment;
            if(newIdx < 0)
            {
                newIdx = buttonGroups.Count - 1;
            }else if(newIdx > buttonGroups.Count - 1)
            {
                newIdx = 0;
            }
            SetActiveButtonGroup(newIdx);

            // Any page change, even one that lands back on the tools group, switches off the
            // active tool.
            if(activeTool != null)
            {
                EnableTool(false, activeTool);
            }
        }
        /// <summary>
        /// All groups are hidden first; an index outside the list leaves every group hidden, which
        /// is what an empty list produces from ToggleActveButtonGroup.
        /// </summary>
        private void SetActiveButtonGroup(int idx)
        {
            foreach (GameObject go in buttonGroups)
            {
                go.SetActive(false);
            }

            activeButtonGroupIdx = idx;
            if(activeButtonGroupIdx >= 0 && activeButtonGroupIdx < buttonGroups.Count)
            {
                buttonGroups[activeButtonGroupIdx].SetActive(true);
            }
        }

        // Tools
        private void ToggleTool(ToolBaseClass tool)
        {
            // Clicking the active tool's button switches it off; clicking another tool's button
            // switches the active tool off and the new one on, so at most one tool is on through
            // this menu.
            bool newFlag = true;
            if(activeTool != null && activeTool == tool)
            {
                newFlag = false;
            }

            if(activeTool != null)
            {
                EnableTool(false, activeTool);
            }

            if (newFlag)
            {
                EnableTool(true, tool);
            }
        }
        private void EnableTool(bool flag, ToolBaseClass tool)
        {
            if (flag)
            {
                // activeTool is set before enabling so that, if the tool raises enableEvent while
                // being enabled, OnToolEnableEvent already maps it to its button.
                activeTool = tool;
                activeTool.enabled = true;
            }
            else
            {
                // A request to disable a tool other than the active one does nothing. The tool is
                // disabled before activeTool is cleared, so an enableEvent(false) raised during
                // disabling still sees which tool it was.
                if (activeTool != null && tool == activeTool)
                {
                    activeTool.enabled = false;
                    activeTool = null;
                }
            }
        }
        /// <summary>
        /// Picks the button by activeTool, not by the tool that raised the event; if activeTool
        /// matches none of the six, activeToolButton keeps its earlier value.
        /// </summary>
        void OnToolEnableEvent(bool flag)
        {
            if (flag)
            {
                if(activeTool == rayPointerTool)
                {
                    activeToolButton = button_RayPointerTool;
                    blockNavigationEvent.Invoke(true);
                }
                else if(activeTool == scribbleTool)
                {
                    activeToolButton = button_ScribbleTool;
                    blockNavigationEvent.Invoke(true);
                }
                else if(activeTool == flashlightTool)
                {
                    activeToolButton = button_FlashlightTool;
                    blockNavigationEvent.Invoke(true);
                }
                else if(activeTool == measurementTool)
                {
                    activeToolButton = button_MeasurementTool;
                    blockNavigationEvent.Invoke(true);
                }
                else if(activeTool == sceneSelectionTool)
                {
                    activeToolButton = button_SceneSelectionTool;
                }
                else if(activeTool == settingsTool)
                {
                    activeToolButton = button_SettingsTool;
                }

                //Change menu color
                if(activeToolButton != null)
                {
                    activeToolButton.image.color = MenuManager.instance.GetActiveMenuStyle().itemSelectedColor;
                }
            }
            else
            {
                //Change menu color
                if (activeToolButton)
                {
                    activeToolButton.image.color = MenuManager.instance.GetActiveMenuStyle().itemNormalColor;
                    activeToolButton = null;
                }

                if (activeTool == rayPointerTool || activeTool == scribbleTool ||activeTool == flashlightTool || activeTool == measurementTool)
                {
                    blockNavigationEvent.Invoke(false);
                }

                activeTool = null;
            }
        }
    
        // handle Scale change
        void OnScaleButtonPointerMove(Vector2 vec)
        {
            // Only the x component is forwarded, so vertical movement has no effect on scale.
            scaleInputEvent.Invoke(vec.x);
        }
        /// <summary>
        /// Scales of 1 and above read "1:x" with one decimal, for example 2.5 gives "1:2.5". Below
        /// 1 the text reads "x:1" with the reciprocal and two decimals, for example 0.25 gives "4:1".
        /// </summary>
        void UpdateScaleText(float value)
        {
            string text;
            // The 1:x form is built first and replaced only below 1, so a scale of exactly 1 reads
            // "1:1".
            text = string.Format("1:{0:0.#}", value);

            if (value < 1.0f)
            {
                text = string.Format("{0:0.##}:1", 1.0f / value);
            }
            text_ScaleLevel.text = text;
        }

    }
}
