/*
 * Connects the widgets of a quality settings panel to rendering and loading settings held by
 * singleton managers: triangle budget, material overrides, passthrough, GLoD visualization and
 * loading modes, shadows, anti-aliasing and Nexus GPU caching. Widgets are found by child name
 * under the panel's game object. SetInitialeValues runs once from Update while the inherited
 * initialize flag is set. It copies each manager's current value into its widget and then
 * subscribes handlers, which write user changes back to the managers. Manager events flow the
 * other way to keep the passthrough toggles and the cache button in step. On the owning instance,
 * Update also rebuilds a statistics text every frame.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using IxsaRa.Core;
using IxsaRa.GLoD;
using IxsaRa.UI;
using IxsaRa.Utility;
using static IxsaRa.ViewingSetupModule.ViewingSetup;
using IxsaRa.ViewingSetupModule;
using DeviceType = IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType;
using UnityEngine.Networking;


namespace IxsaRa.OldUI
{
	/// <summary>
	/// Needs the inherited initialize flag to be set before the first Update; all widget fields
	/// stay null until then.
	/// </summary>
	public class QualitySettingsPanel : SettingsPanel
	{
		#region Public Members
		/// <summary>
		/// The board whose ownership decides whether statistics are refreshed, and whose
		/// UIAudioSourceManager, if present, is handed to every interactable child.
		/// </summary>
		public UIBoard uiBoard;
		#endregion


		#region Private Members

		// UI elements
		private UIText text_statistics;
		private UIButton uiButton_cacheNexus;
		/// <summary>
		/// UISlider wrappers such as this one only carry the label text; the Unity Slider in the
		/// paired field is the one whose value events are handled.
		/// </summary>
		private UISlider uiSlider_triangleBudget;
		private Slider slider_triangleBudget;
		private UIToggle toggle_PassthroughMode;
		private UIToggle toggle_GlobalPassthroughMode;
		private UIToggle toggle_SingleColorMode;
		private UIToggle uiToggle_WireframeMode;

		private ToggleGroup toggleGroup_GLoDVisualizationModes;
		private UIToggle toggle_Primitive;
		private UIToggle toggle_Node;
		private UIToggle toggle_Object;
		private UIToggle uiToggle_InterleavedAsyncMode;
		private UIToggle uiToggle_DoubleSidedMode;
		private UISlider uiSlider_shadowType;
		private Slider slider_shadowType;
		private UISlider uiSlider_shadowQuality;
		private Slider slider_shadowQuality;
		private UISlider uiSlider_antiAliasing;
		private Slider slider_antiAliasing;

		private bool isGeometryShaderSupported;
		/// <summary>
		/// Upper end of the triangle budget slider, so slider positions 0..1 map to budgets
		/// 0..10,000,000.
		/// </summary>
		private uint triangleBudgetMax = 10000000;
		#endregion


		#region Unity Functions
		/// <summary>
		/// The value is fixed here and only decides whether the wireframe toggle gets its handler
		/// or is made non-interactable.
		/// </summary>
		private void Awake()
		{
			// set this always to true since it is not possible to retrieve the information through the Quest browser
			isGeometryShaderSupported = true;
		}


		#endregion


		#region Override Methods
		/// <summary>
		/// Reads the managers' current state, so it must run after the singletons exist; Update
		/// defers it to the first frame for that reason.
		/// </summary>
		protected override void SetInitialeValues()
		{
			// temporarily added for performance statistics
			this.text_statistics = Utility.Utility.FindRecursive(gameObject, "Text_statistics").GetComponent<UIText>();

			// triangle budget
			this.uiSlider_triangleBudget = Utility.Utility.FindRecursive(gameObject, "Slider_triangleBudget").GetComponent<UISlider>();
			// The Unity Slider is looked up under the wrapper's own object because each slider
			// wrapper contains a child with the same name "Slider".
			this.slider_triangleBudget = Utility.Utility.FindRecursive(uiSlider_triangleBudget.gameObject, "Slider").GetComponent<Slider>();

			// override visualization modes;
			this.toggle_SingleColorMode = Utility.Utility.FindRecursive(gameObject, "Toggle_SingleColorMode").GetComponent<UIToggle>();
			this.uiToggle_WireframeMode = Utility.Utility.FindRecursive(gameObject, "Toggle_WireframeMode").GetComponent<UIToggle>();
			// At most one override toggle is switched on here, matching the active override type;
			// with no override, both keep their scene state.
			if (MaterialOverrideSwitcher.instance.GetActiveOverrideType() == MaterialOverrideSwitcher.OverrideType.Color)
			{
				toggle_SingleColorMode.SetToggleState(true);
			}
			else if (MaterialOverrideSwitcher.instance.GetActiveOverrideType() == MaterialOverrideSwitcher.OverrideType.Wireframe)
			{
				uiToggle_WireframeMode.SetToggleState(true);
			}

			// passthrough
			this.toggle_PassthroughMode = Utility.Utility.FindRecursive(gameObject, "Toggle_PassthroughMode").GetComponent<UIToggle>();
			this.toggle_PassthroughMode.SetToggleState(LightingAndVisualizationManager.instance.GetPassthroughEnabledFlag());
			this.toggle_GlobalPassthroughMode = Utility.Utility.FindRecursive(gameObject, "Toggle_GlobalPassthroughMode").GetComponent<UIToggle>();
			// Subscribing to the manager's change events lets the toggles follow passthrough
			// changes made elsewhere.
			LightingAndVisualizationManager.instance.localPassthroughChangedEvent.AddListener(LocalPassthroughValueChanged);
			this.toggle_GlobalPassthroughMode.GetComponent<Toggle>().isOn = LightingAndVisualizationManager.instance.GetGlobalPassthroughMode();
			LightingAndVisualizationManager.instance.globalPassthroughChangedEvent.AddListener(GlobalPassthroughChanged);

			// we only allow global passthrough
			if (UserManager.instance.GetLocalUser().GetDeviceType() == DeviceType.QUEST || UserManager.instance.GetLocalUser().GetDeviceType() == DeviceType.PASSTHROUGH)
			{
				// The local passthrough toggle is editable only on these device types, and only
				// while global passthrough is off, because global mode dictates the local state.
				toggle_PassthroughMode.GetComponent<Toggle>().onValueChanged.AddListener(PassthroughToggleOnValueChanged);
				toggle_PassthroughMode.GetComponent<Toggle>().interactable = !LightingAndVisualizationManager.instance.GetGlobalPassthroughMode();
			}
			else
			{
				toggle_PassthroughMode.GetComponent<Toggle>().interactable = false;
			}
			toggle_GlobalPassthroughMode.GetComponent<Toggle>().onValueChanged.AddListener(GlobalPassthroughToggleOnValueChanged);

			// glod visualization modes
			this.toggleGroup_GLoDVisualizationModes = Utility.Utility.FindRecursive(gameObject, "ToggleGroup_GLoDVisualizationModes").GetComponent<ToggleGroup>();
			this.toggle_Primitive = Utility.Utility.FindRecursive(gameObject, "Toggle_Primitive").GetComponent<UIToggle>();
			this.toggle_Node = Utility.Utility.FindRecursive(gameObject, "Toggle_Node").GetComponent<UIToggle>();
			this.toggle_Object = Utility.Utility.FindRecursive(gameObject, "Toggle_Object").GetComponent<UIToggle>();

			// now, we disable everything if we are node based
			if (!GLoDLoaderManager.instance.glodRuntime.enabled)
			{
				this.toggleGroup_GLoDVisualizationModes.enabled = false;
				this.toggle_Primitive.GetComponent<Toggle>().interactable = false;
				this.toggle_Node.GetComponent<Toggle>().interactable = false;
				this.toggle_Object.GetComponent<Toggle>().interactable = false;
			}
			else
			{
				if (GLoDLoaderManager.instance.glodRuntime.primitiveVisualization)
				{
					// If several mode flags are set, only the first in the order primitive, node,
					// object is shown. SetIsOnWithoutNotify keeps this from reaching the handler,
					// which would clear and rewrite the runtime flags.
					this.toggle_Primitive.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
				}
				else if (GLoDLoaderManager.instance.glodRuntime.nodeVisualization)
				{
					this.toggle_Node.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
				}
				else if (GLoDLoaderManager.instance.glodRuntime.objectVisualization)
				{
					this.toggle_Object.GetComponent<Toggle>().SetIsOnWithoutNotify(true);
				}
			}
			// and then, add still the change event
			this.toggle_Primitive.GetComponent<Toggle>().onValueChanged.AddListener((bool flag) => GLoDVisualizationModeToggleGroupOnValueChanged());
			this.toggle_Node.GetComponent<Toggle>().onValueChanged.AddListener((bool flag) => GLoDVisualizationModeToggleGroupOnValueChanged());
			this.toggle_Object.GetComponent<Toggle>().onValueChanged.AddListener((bool flag) => GLoDVisualizationModeToggleGroupOnValueChanged());

			// interleaved asynchronous loading
			this.uiToggle_InterleavedAsyncMode = Utility.Utility.FindRecursive(gameObject, "Toggle_InterleavedAsyncMode").GetComponent<UIToggle>();
			this.uiToggle_InterleavedAsyncMode.GetComponent<Toggle>().onValueChanged.AddListener(InterleavedAsyncModeOnValueChanged);
			this.uiToggle_InterleavedAsyncMode.SetToggleState(GLoDLoaderManager.instance.GetInterleavedAsyncMode());
			// Both GLoD loading toggles show the stored mode but stay locked unless the GLoD
			// runtime is running.
			if (!GLoDLoaderManager.instance.glodRuntime.IsRunning())
			{
				this.uiToggle_InterleavedAsyncMode.GetComponent<Toggle>().interactable = false;
			}

			// double-sided modes
			this.uiToggle_DoubleSidedMode = Utility.Utility.FindRecursive(gameObject, "Toggle_DoubleSidedMode").GetComponent<UIToggle>();
			this.uiToggle_DoubleSidedMode.GetComponent<Toggle>().onValueChanged.AddListener(DoubleSidedModeToggleOnValueChanged);
			this.uiToggle_DoubleSidedMode.SetToggleState(GLoDLoaderManager.instance.GetDoubleSidedMode());
			if (!GLoDLoaderManager.instance.glodRuntime.IsRunning())
			{
				this.uiToggle_DoubleSidedMode.GetComponent<Toggle>().interactable = false;
			}

			// shadow type
			this.uiSlider_shadowType = Utility.Utility.FindRecursive(gameObject, "Slider_shadowType").GetComponent<UISlider>();
			this.slider_shadowType = Utility.Utility.FindRecursive(uiSlider_shadowType.gameObject, "Slider").GetComponent<Slider>();

			// shadow quality
			this.uiSlider_shadowQuality = Utility.Utility.FindRecursive(gameObject, "Slider_shadowQuality").GetComponent<UISlider>();
			this.slider_shadowQuality = Utility.Utility.FindRecursive(uiSlider_shadowQuality.gameObject, "Slider").GetComponent<Slider>();

			// antiAliasing 
			this.uiSlider_antiAliasing = Utility.Utility.FindRecursive(gameObject, "Slider_antiAliasing").GetComponent<UISlider>();
			this.slider_antiAliasing = Utility.Utility.FindRecursive(uiSlider_antiAliasing.gameObject, "Slider").GetComponent<Slider>();

			// cache nexus on GPU
			this.uiButton_cacheNexus = Utility.Utility.FindRecursive(gameObject, "Button_cacheNexus").GetComponent<UIButton>();
			this.uiButton_cacheNexus.SetInteractable(NexusLoaderManager.instance.IsRunning());

			// now, we disable everything if we are node based
			if (NexusLoaderManager.instance.traverser == null && !GLoDLoaderManager.instance.glodRuntime.enabled)
			{
				this.toggle_SingleColorMode.GetComponent<Toggle>().interactable = false;
				if (isGeometryShaderSupported)
				{
					this.uiToggle_WireframeMode.GetComponent<Toggle>().interactable = false;
				}
			}
			else
			{
				this.slider_triangleBudget.onValueChanged.AddListener(TriangleBudgetOnValueChangedEvent);
				this.toggle_SingleColorMode.GetComponent<Toggle>().onValueChanged.AddListener(SingleColorToggleOnValueChanged);
				if (isGeometryShaderSupported)
				{
					this.uiToggle_WireframeMode.GetComponent<Toggle>().onValueChanged.AddListener(WireframeToggleOnValueChanged);
				}
				else
				{
					this.uiToggle_WireframeMode.GetComponent<Toggle>().interactable = false;
				}

				// A budget of 0 stands for "no limit" in this panel: the label shows ∞ and the
				// slider sits at its left end.
				uint currentTriangleBudgetValue = 0;
				if (NexusLoaderManager.instance.traverser != null)
				{
					this.uiButton_cacheNexus.GetComponent<Button>().onClick.AddListener(CacheNexusObjects);
					// get value from runtime
					currentTriangleBudgetValue = NexusLoaderManager.instance.GetCurrentTriangleBudget();
				}
				else if (GLoDLoaderManager.instance.glodRuntime.enabled)
				{
					// get value from runtime
					currentTriangleBudgetValue = GLoDLoaderManager.instance.GetCurrentTriangleBudget();
					// A GLoD budget equal to the maximum is shown as unlimited, mirroring
					// TriangleBudgetOnValueChangedEvent, which turns 0 back into the maximum.
					if (currentTriangleBudgetValue == GLoDLoaderManager.instance.GetMaxTriangleBudget())
					{
						currentTriangleBudgetValue = 0;
					}
				}

				// Set without notification so that showing the current budget does not push a
				// rounded value back into the runtime.
				this.slider_triangleBudget.SetValueWithoutNotify(GetSliderValueFromTriangleBudget(currentTriangleBudgetValue));
				this.UpdateTriangleBudgetLabel(currentTriangleBudgetValue);
			}
			// pass the runtime to the shadow GUI
			// shadow type
			this.uiSlider_shadowType.SetValue((float)LightingAndVisualizationManager.instance.GetShadowType());
			this.UpdateShadowTypeLabel(LightingAndVisualizationManager.instance.GetShadowType());
			// shadow quality
			this.uiSlider_shadowQuality.SetValue((float)LightingAndVisualizationManager.instance.GetShadowQuality());
			this.UpdateShadowQualityLabel(LightingAndVisualizationManager.instance.GetShadowQuality());

			// anti-aliasing
			this.uiSlider_antiAliasing.SetValue((float)LightingAndVisualizationManager.instance.GetAntiAliasing());
			this.UpdateAntiAliasingLabel(LightingAndVisualizationManager.instance.GetAntiAliasing());

			this.slider_shadowType.onValueChanged.AddListener(ShadowTypeOnValueChangedEvent);

			this.slider_shadowQuality.onValueChanged.AddListener(ShadowQualityOnValueChangedEvent);

			this.slider_antiAliasing.onValueChanged.AddListener(AntiAliasingOnValueChangedEvent);

			// nexus caching
			if (NexusLoaderManager.instance != null)
			{
				NexusLoaderManager.instance.nexusCachingInProgressEvent.AddListener(BlockCacheGUI);
				NexusLoaderManager.instance.nexusCachingProgressChangedEvent.AddListener(UpdateNexusCacheProgress);
				// Applies the current caching state straight away, in case caching was already
				// running when the panel was initialized.
				BlockCacheGUI(NexusLoaderManager.instance.nexusCachingInProgress);
			}



			// Sounds are only wired up when the board carries an audio source manager.
			if (this.uiBoard.gameObject.GetComponent<IxsaRa.UI.UIAudioSourceManager>() != null)
			{
				RegisterUIElementsAudioManager();
			}
		}

		private void RegisterUIElementsAudioManager()
		{
			// Passing true includes inactive children, so widgets hidden at this point also get
			// the audio manager.
			UIInteractable[] uiIntr = this.gameObject.GetComponentsInChildren<UIInteractable>(true);
			foreach (UIInteractable uiObj in uiIntr)
			{
				uiObj.RegisterAudioSourceManager(this.uiBoard.gameObject.GetComponent<IxsaRa.UI.UIAudioSourceManager>());
			}
		}

		/// <summary>
		/// Deferred initialization first, then, only on the instance that owns the board, a
		/// per-frame rebuild of the statistics text.
		/// </summary>
		private void Update()
		{
			if (this.initialize)
			{
				this.SetInitialeValues();
				this.initialize = false;
			}

			// let's do magic on the owner instance
			if (uiBoard.IsOwnedByMe())
			{
				string info = "";
				// PVS statistics come from the Nexus runtime if it runs, otherwise from the GLoD
				// runtime; only one of them is reported.
				if (NexusLoaderManager.instance.pvsRuntime.running)
				{
					info += NexusLoaderManager.instance.pvsRuntime.DumpStats();
				}
				else if (GLoDLoaderManager.instance.pvsRuntime.running)
				{
					info += GLoDLoaderManager.instance.pvsRuntime.DumpStats();
				}
				else
				{
					info += "PVS not running!";
				}

				if (NexusLoaderManager.instance.traverser != null)
				{
					info += $"\nLoading: {NexusLoaderManager.instance.traverser.loading}";
					// Byte counts divided by 1024² give megabytes.
					info += $"\nTotal MB Selected Traverser: {NexusLoaderManager.instance.traverser.totalBytesSelectedTraverser / (Mathf.Pow(1024f, 2f))}";
					info += $"\nTotal MB Used Traverser: {NexusLoaderManager.instance.traverser.totalBytesUsedTraverser / (Mathf.Pow(1024f, 2f))}";
					info += $"\nTotal Triangles Rendered: {NexusLoaderManager.instance.traverser.totalTrianglesRendered}";
					info += $"\nNon Linear Error Base: {NexusLoaderManager.instance.traverser.cfg.nonLinearErrorBase}";
				}
				else if (GLoDLoaderManager.instance.glodRuntime.enabled)
				{
					// Shows 0 when the previous frame reached its refined state and 1 while
					// refinement is still going on.
					info += $"\nLoading: {(GLoDLoaderManager.instance.glodRuntime.prevFrameRefinedState ? 0 : 1)}";
					GLoDMemoryManager memManager = GLoDLoaderManager.instance.GetComponent<GLoDMemoryManager>();
					info += $"\nGPU Memory Budget MB: {memManager.maxGPUMemoryMBytes}";
					info += $"\nGPU Memory Usage MB: {memManager.currentGPUMemoryMBytes}";
					info += $"\nTriangle Budget: {GLoDLoaderManager.instance.glodRuntime.maxTriangleCount}";
					info += $"\nTotal Triangles Rendered: {GLoDLoaderManager.instance.glodRuntime.GetComponent<GLoDTraverser>().triangleCount}";
				}
				else
				{
					info += "\nScene does not include Nexus nor GLoD Objects!";
				}
				// The text element is optional; Unity's bool conversion also treats a destroyed
				// component as missing.
				if (this.text_statistics)
				{
					this.text_statistics.SetText(info);
				}
			}
		}


		#endregion


		#region Calculation Methods
		/// <summary>
		/// Gets a value to set a slider cos function.
		/// </summary>
		/// <param name="value">The triangle value</param>
		/// <returns>Slider value based on a cos function</returns>
		private float GetSliderValueFromTriangleBudget(float value)
		{
			// Inverse of GetTriangleBudgetFromSliderValue: with fraction f = budget / max, slider
			// = acos(1 − f) / (π/2). Example: 5,000,000 gives f = 0.5, acos(0.5) = π/3, slider ≈
			// 0.667; 0 gives 0 and 10,000,000 gives 1.
			value = value / triangleBudgetMax;
			float acosValue = Mathf.Acos(1 - value);
			return acosValue / (0.5f * Mathf.PI);
		}

		/// <summary>
		/// Gets the triangle budget value from slider cos function.
		/// </summary>
		/// <param name="value">The current slider value</param>
		/// <returns>The triangle budget value</returns>
		private float GetTriangleBudgetFromSliderValue(float value)
		{
			// fiddling a little bit, because at the beginning => -1 for 0
			// and at the end 1 for triAmount
			float cosVal = Mathf.Cos(Mathf.PI + (value * Mathf.PI) * 0.5f) + 1;
			// cos(π + vπ/2) + 1 equals 1 − cos(vπ/2), so low slider positions change the budget
			// slowly. Rounding to two decimals makes the budget move in steps of 1% of the
			// maximum. Example: v = 0.5 gives 0.2929, rounded to 0.29, which is 2,900,000
			// triangles.
			cosVal = (float)Math.Round(cosVal, 2);
			return cosVal * triangleBudgetMax;
		}
		#endregion


		#region Triangle Budget
		private void TriangleBudgetOnValueChangedEvent(float value)
		{
			// A single slider drives whichever runtime is present, Nexus taking precedence over
			// GLoD, as in SetInitialeValues.
			value = GetTriangleBudgetFromSliderValue(value);
			this.UpdateTriangleBudgetLabel((uint)value);
			if (NexusLoaderManager.instance.traverser != null)
			{
				NexusLoaderManager.instance.SetTriangleBudget((uint)value, true);
			}
			else if (GLoDLoaderManager.instance.glodRuntime.enabled)
			{
				// A slider value of 0 means unlimited; GLoD receives its own maximum budget, while
				// Nexus receives 0 as it is.
				if (value == 0)
				{
					GLoDLoaderManager.instance.SetTriangleBudget(GLoDLoaderManager.instance.maxTriangleBudget, true);
				}
				else
				{
					GLoDLoaderManager.instance.SetTriangleBudget((uint)value, true);
				}
			}
		}

		private void UpdateTriangleBudgetLabel(uint value)
		{
			if (value == 0)
			{
				this.uiSlider_triangleBudget.SetText($"Triangle Budget: {"∞"}");
			}
			else
			{
				// Shown in millions with one decimal, e.g. 2,900,000 becomes "Triangle Budget: 2.9
				// Mio".
				this.uiSlider_triangleBudget.SetText($"Triangle Budget: {value / Mathf.Pow(10, 6):0.0} Mio");
			}
		}
		#endregion


		#region GLoD 
		private void InterleavedAsyncModeOnValueChanged(bool flag)
		{
			GLoDLoaderManager.instance.SetInterleavedAsyncMode(flag);
		}
		private void DoubleSidedModeToggleOnValueChanged(bool flag)
		{
			GLoDLoaderManager.instance.EnableDoubleSidedMode(flag);
		}
		#endregion


		#region Visualization modes


		/// <summary>
		/// Both override toggles end up here. If both are on, single colour wins over wireframe.
		/// The switcher is only called when the requested type differs from the active one, so
		/// repeated toggle events do not re-apply the same override.
		/// </summary>
		private void HandleOverrideVisualizationMode()
		{
			int counter = 0;
			// flat shading
			if (toggle_SingleColorMode.GetToggleState())
			{
				counter = 1;
			}
			// wireframe
			else if (uiToggle_WireframeMode.GetToggleState())
			{
				counter = 2;
			}

			if (counter == 0)
			{
				if (MaterialOverrideSwitcher.instance.GetActiveOverrideType() != MaterialOverrideSwitcher.OverrideType.None)
					MaterialOverrideSwitcher.instance.ToggleOverride(MaterialOverrideSwitcher.OverrideMode.Scene, MaterialOverrideSwitcher.OverrideType.None, true);
			}
			else if (counter == 1)
			{
				if (MaterialOverrideSwitcher.instance.GetActiveOverrideType() != MaterialOverrideSwitcher.OverrideType.Color)
					MaterialOverrideSwitcher.instance.ToggleOverride(MaterialOverrideSwitcher.OverrideMode.Scene, MaterialOverrideSwitcher.OverrideType.Color, false, Color.cyan);
			}
			else if (counter == 2)
			{
				if (MaterialOverrideSwitcher.instance.GetActiveOverrideType() != MaterialOverrideSwitcher.OverrideType.Wireframe)
					MaterialOverrideSwitcher.instance.ToggleOverride(MaterialOverrideSwitcher.OverrideMode.Scene, MaterialOverrideSwitcher.OverrideType.Wireframe, false);
			}
		}

		private void SingleColorToggleOnValueChanged(bool flag)
		{
			HandleOverrideVisualizationMode();
		}

		private void WireframeToggleOnValueChanged(bool flag)
		{
			HandleOverrideVisualizationMode();
		}

		// passthrough
		private void PassthroughToggleOnValueChanged(bool flag)
		{
			LightingAndVisualizationManager.instance.EnablePassthroughMode(flag, false);
		}
		/// <summary>
		/// Uses SetIsOnWithoutNotify so that a change reported by the manager is not sent back to
		/// it through PassthroughToggleOnValueChanged.
		/// </summary>
		private void LocalPassthroughValueChanged(bool flag)
		{
			this.toggle_PassthroughMode.GetComponent<Toggle>().SetIsOnWithoutNotify(flag);
		}
		private void GlobalPassthroughToggleOnValueChanged(bool flag)
		{
			LightingAndVisualizationManager.instance.SetGlobalPassthroughMode(flag);
		}
		/// <summary>
		/// When global passthrough changes, the local toggle on Quest or passthrough devices is
		/// forced to the same value and stays locked while global mode is on.
		/// </summary>
		private void GlobalPassthroughChanged(bool flag)
		{
			this.toggle_GlobalPassthroughMode.GetComponent<Toggle>().SetIsOnWithoutNotify(flag);
			// something changed the setting
			if (UserManager.instance.GetLocalUser().GetDeviceType() == DeviceType.QUEST || UserManager.instance.GetLocalUser().GetDeviceType() == DeviceType.PASSTHROUGH)
			{
				this.toggle_PassthroughMode.GetComponent<Toggle>().SetIsOnWithoutNotify(flag);
				toggle_PassthroughMode.GetComponent<Toggle>().interactable = !flag;
			}

		}
		#endregion


		#region GLoD Visualization Mode
		/// <summary>
		/// Each of the three toggles calls this on every value change, so switching modes may call
		/// it twice. The result depends only on the group's final state, so both calls leave the
		/// same flags.
		/// </summary>
		private void GLoDVisualizationModeToggleGroupOnValueChanged()
		{
			// Every mode flag is cleared first, and then only the flag of the active toggle in
			// the group is set again.
			if (toggleGroup_GLoDVisualizationModes.ActiveToggles().ToArray().Length == 0)
			{
				// A group that allows all toggles off ends up here, leaving the runtime with no
				// visualization mode.
				GLoDLoaderManager.instance.glodRuntime.primitiveVisualization = false;
				GLoDLoaderManager.instance.glodRuntime.nodeVisualization = false;
				GLoDLoaderManager.instance.glodRuntime.objectVisualization = false;
				return;
			}
			else
			{
				GLoDLoaderManager.instance.glodRuntime.primitiveVisualization = false;
				GLoDLoaderManager.instance.glodRuntime.nodeVisualization = false;
				GLoDLoaderManager.instance.glodRuntime.objectVisualization = false;
				Toggle activeToggle = this.toggleGroup_GLoDVisualizationModes.GetFirstActiveToggle();
				if (activeToggle != null)
				{
					if (activeToggle == toggle_Primitive.GetComponent<Toggle>())
					{
						GLoDLoaderManager.instance.glodRuntime.primitiveVisualization = true;
						return;
					}
					else if (activeToggle == toggle_Node.GetComponent<Toggle>())
					{
						GLoDLoaderManager.instance.glodRuntime.nodeVisualization = true;
						return;
					}
					else if (activeToggle == toggle_Object.GetComponent<Toggle>())
					{
						GLoDLoaderManager.instance.glodRuntime.objectVisualization = true;
						return;
					}
				}
			}
		}
		#endregion


		#region Shadow Settings
		private void ShadowTypeOnValueChangedEvent(float value)
		{
			// The float slider value is truncated toward zero before the enum cast, e.g. 1.7
			// becomes enum value 1.
			LightingAndVisualizationManager.ShadowType shadowType = (LightingAndVisualizationManager.ShadowType)(int)value;
			this.UpdateShadowTypeLabel(shadowType);
			LightingAndVisualizationManager.instance.SetShadowType(shadowType);
		}

		private void UpdateShadowTypeLabel(LightingAndVisualizationManager.ShadowType shadowType)
		{
			this.uiSlider_shadowType.SetText($"Shadow Type: {shadowType}");
		}
		#endregion


		#region Shadow Quality
		private void ShadowQualityOnValueChangedEvent(float value)
		{
			LightingAndVisualizationManager.ShadowQuality shadowQuality = (LightingAndVisualizationManager.ShadowQuality)(int)value;
			this.UpdateShadowQualityLabel(shadowQuality);
			LightingAndVisualizationManager.instance.SetShadowQuality(shadowQuality);
		}

		private void UpdateShadowQualityLabel(LightingAndVisualizationManager.ShadowQuality shadowQuality)
		{
			this.uiSlider_shadowQuality.SetText($"Shadow Quality: {shadowQuality}");
		}
		#endregion


		#region Anti Aliasing
		private void AntiAliasingOnValueChangedEvent(float value)
		{
			LightingAndVisualizationManager.AntiAliasing antiAliasing = (LightingAndVisualizationManager.AntiAliasing)(int)value;
			this.UpdateAntiAliasingLabel(antiAliasing);
			LightingAndVisualizationManager.instance.SetAntiAliasing(antiAliasing);
		}

		private void UpdateAntiAliasingLabel(LightingAndVisualizationManager.AntiAliasing antiAliasing)
		{
			this.uiSlider_antiAliasing.SetText($"Anti Aliasing: {antiAliasing}");
		}
		#endregion


		#region Caching
		/// <summary>
		/// Caches all Nexus meshes on the GPU
		/// </summary>
		private void CacheNexusObjects()
		{
			if (NexusLoaderManager.instance == null)
				return;
			NexusLoaderManager.instance.StartCacheAllModels();
		}

		/// <summary>
		/// While caching runs the button is locked and its label is rewritten by
		/// UpdateNexusCacheProgress; unblocking restores the plain label.
		/// </summary>
		private void BlockCacheGUI(bool block)
		{
			this.uiButton_cacheNexus.GetComponent<UIButton>().SetInteractable(!block);
			if (!block)
			{
				this.uiButton_cacheNexus.GetComponent<UIButton>().SetText($"Cache Nexus");
			}
		}

		private void UpdateNexusCacheProgress(float progress)
		{
			// Progress is a 0..1 fraction shown as a whole percent, e.g. 0.456 becomes "Caching
			// 46%".
			this.uiButton_cacheNexus.SetText("Caching " + Mathf.Round(progress * 100f).ToString() + "%");
		}

		#endregion

	}
}
