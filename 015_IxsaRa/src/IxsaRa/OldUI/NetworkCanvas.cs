/*
 * Networks a canvas's active flag and a layer name through two registered properties, while the
 * render mode is switched directly without a property. Applying a menu style has no effect on it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.XR.Hands;

using TMPro;

using TelneMex;
using IxsaRa.Core;

namespace IxsaRa.OldUI
{
	public class NetworkCanvas : NetworkUIElement
	{
		NetworkProperty<bool> enabledFlag;
		NetworkProperty<string> layerMask;

		protected override void Awake()
		{
			// The enabled flag starts from activeSelf, the object's own active setting regardless
			// of its parents.
			enabledFlag = new NetworkProperty<bool>((bool flag) => { ApplyEnableFlag(flag); }, gameObject.activeSelf);
			layerMask = new NetworkProperty<string>((string value) => { ApplyLayerMask(value); });

			AddProperty(nameof(enabledFlag), enabledFlag);
			AddProperty(nameof(layerMask), layerMask);

			base.Awake();
		}

		protected override void ApplyMenuStyle(MenuStyle style)
		{
		}

		public void SetEnableFlag(bool flag)
		{
			enabledFlag.Set(flag);
		}

		void ApplyEnableFlag(bool flag)
		{
			gameObject.SetActive(flag);
		}

		public void SetRenderMode(RenderMode mode)
		{
			ApplyRenderMode(mode);
		}

		void ApplyRenderMode(RenderMode mode)
		{
			// Only WorldSpace and ScreenSpaceOverlay are handled, and any other mode changes
			// nothing. World space turns the CanvasScaler off; overlay turns it on and scales it
			// with screen size.
			if (mode == RenderMode.WorldSpace)
			{
				GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;

				GetComponent<CanvasScaler>().enabled = false;
			}
			else if (mode == RenderMode.ScreenSpaceOverlay)
			{
				GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

				GetComponent<CanvasScaler>().enabled = true;
				GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			}
		}

		public void SetLayerMask(string value)
		{
			layerMask.Set(value);
		}

		void ApplyLayerMask(string value)
		{
			// Recursively gives the object and all its descendants the named layer, including
			// inactive children, because enumerating a Transform lists every child.
			void Traverse(GameObject entry)
			{
				entry.layer = LayerMask.NameToLayer(value);

				foreach (Transform child in entry.transform)
				{
					Traverse(child.gameObject);
				}
			}

			Traverse(gameObject);
		}
	}
}
