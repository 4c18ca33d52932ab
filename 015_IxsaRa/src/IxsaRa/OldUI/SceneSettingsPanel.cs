/*
 * Scene settings panel with no bound controls: Update calls an empty SetInitialeValues once and
 * then clears the inherited initialize flag.
 */
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.UI;
using IxsaRa.Utility;
using Vuplex.WebView;

namespace IxsaRa.OldUI
{
	public class SceneSettingsPanel : SettingsPanel
	{
		void Start()
        {
            
        }

		void Update()
		{
			if (this.initialize)
			{
				this.SetInitialeValues();
				this.initialize = false;
			}

		}

		protected override void SetInitialeValues()
		{

		}
	}
}
