/*
 * Base for components that restyle themselves from the current theme. Each instance adds itself to
 * a static list on Awake and removes itself on OnDestroy, so RefreshAll can reapply styles to
 * every live instance when the theme changes. Subclasses implement ApplyStyle using the serialized
 * variant key.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public abstract class StylableBase : MonoBehaviour
    {
        private static readonly List<StylableBase> allStylables = new List<StylableBase>();
        [SerializeField]
        protected string variant = "default"; // variant key

        public abstract void ApplyStyle();

        protected virtual void Awake()
        {
            allStylables.Add(this);

            // Ensure UIStyleManager is ready
            if (UIStyleManager.Instance?.CurrentTheme != null)
            {
                // Skipped when no manager or theme exists yet; a later UIStyleManager.SetTheme
                // reaches this instance through RefreshAll.
                ApplyStyle();
            }
        }

        protected virtual void OnDestroy()
        {
            allStylables.Remove(this);
        }

        public void SetVariant(string newVariant)
        {
            variant = newVariant;
            ApplyStyle();
        }

        public static void RefreshAll()
        {
            foreach (var s in allStylables)
            {
                s?.ApplyStyle();
            }
        }
    }
}
