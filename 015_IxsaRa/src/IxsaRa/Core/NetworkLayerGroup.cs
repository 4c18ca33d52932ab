/*
 * Adds a vertical or horizontal layout group to a UI object when a networked layout type is
 * applied, so children are arranged from the shared value. It then sets fixed padding, spacing and
 * alignment.
 */
using UnityEngine;
using TelneMex;
using UnityEngine.UI;

namespace IxsaRa.Core
{
    public class NetworkLayerGroup : MonoBehaviour
    {
        [HideInInspector]
        public enum LayoutGroupType
        {
            OFF,
            VERTICAL,
            HORIZONTAL
        };

        public LayoutGroupType layoutGroupType;

        private NetworkProperty<LayoutGroupType> nwLayoutGroupType;
        private HorizontalOrVerticalLayoutGroup layoutGroup;


        private void Awake()
        {
            NetworkObject networkObject = GetComponent<NetworkObject>();
            if (networkObject != null)
            {
                // Created only when a NetworkObject sits on the same GameObject, and
                // SetLayoutGroupType depends on it. The inspector value is the starting value.
                nwLayoutGroupType = new NetworkProperty<LayoutGroupType>(ApplyLayoutGroupType, layoutGroupType);
                networkObject.AddProperty("layoutGroupType", nwLayoutGroupType);
            }
        }


        public void SetLayoutGroupType(LayoutGroupType type)
        {
            nwLayoutGroupType.Set(type);
        }


        private void ApplyLayoutGroupType(LayoutGroupType value)
        {
            // The component is added only once. After a VERTICAL or HORIZONTAL value has created
            // it, later values neither replace it nor change layoutGroupType; only the settings
            // below are applied again. OFF adds nothing, so a later value can still create a
            // group.
            if (layoutGroup == null)
            {
                layoutGroupType = value;

                if (layoutGroupType == LayoutGroupType.VERTICAL)
                {
                    layoutGroup = gameObject.AddComponent<VerticalLayoutGroup>();
                }
                else if (layoutGroupType == LayoutGroupType.HORIZONTAL)
                {
                    layoutGroup = gameObject.AddComponent<HorizontalLayoutGroup>();
                }
            }

            if (layoutGroup != null){
                // Each side gets 10 padding and children get 10 spacing. Children are centred, and
                // the group controls their width and height.
                layoutGroup.padding.left = 10;
                layoutGroup.padding.top = 10;
                layoutGroup.padding.right = 10;
                layoutGroup.padding.bottom = 10;
                layoutGroup.spacing = 10;
                layoutGroup.childAlignment = TextAnchor.MiddleCenter;
                layoutGroup.childControlWidth = true;
                layoutGroup.childControlHeight = true;
            }
        }
    }
}
