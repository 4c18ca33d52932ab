/*
 * Abstract base for networked menu elements. Awake applies the active menu style and subscribes to
 * style changes, and OnDestroy removes that subscription. SetTransform writes any mix of local
 * position, rotation and scale.
 */
using UnityEngine;
using IxsaRa.Core;
using TelneMex;

namespace IxsaRa.OldUI
{
    public abstract class NetworkUIElement : NetworkObject
    {
        public enum ItemState
        {
            DISABLED,
            NORMAL,
            HIGHLIGHTED,
            PRESSED,
            SELECTED
        };

        protected MenuStyle menuStyle;

        protected override void Awake()
        {
            // If no MenuManager exists at Awake, no style is applied and no listener is added, so
            // later style changes are not received.
            if(MenuManager.instance != null)
            {
                ApplyMenuStyle(MenuManager.instance.GetActiveMenuStyle());
                MenuManager.instance.activeMenuStyleChanged.AddListener(ApplyMenuStyle);
            }
            base.Awake();
        }

        protected override void OnDestroy()
        {
            if(MenuManager.instance != null)
            {
                MenuManager.instance.activeMenuStyleChanged.RemoveListener(ApplyMenuStyle);
            }
            base.OnDestroy();
        }

        protected abstract void ApplyMenuStyle(MenuStyle style);

        /// <summary>
        /// Only the arguments that are given are written; for example, SetTransform(scale:
        /// Vector3.one) leaves position and rotation as they are.
        /// </summary>
        public void SetTransform(Vector3? pos = null, Quaternion? rot = null, Vector3? scale = null)
        {
            if (pos != null)
            {
                this.transform.localPosition = pos.Value;
            }

            if (rot != null)
            {
                this.transform.localRotation = rot.Value;
            }

            if (scale != null)
            {
                this.transform.localScale = scale.Value;
            }
        }
    }
}
