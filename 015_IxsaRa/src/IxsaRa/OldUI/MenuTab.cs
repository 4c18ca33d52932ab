using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace IxsaRa.OldUI
{
    /// <summary>
    /// Class which represents a tab prefab in the MenuTabManger. It stores
    /// name, color and icon in the tab prefab.
    /// </summary>
    public class MenuTab : MonoBehaviour
    {
        public string tabName;

        public Color tabColor;

        public Sprite tabIcon;

        public UnityEvent<bool> enableEvent = new UnityEvent<bool>();

        // Use this for initialization
        void Awake()
        {
            // Applied only once, in Awake. EnableTab reapplies it each time the tab is shown.
            GetComponent<Image>().color = tabColor;
        }

        // Update is called once per frame
        void Update()
        {

        }

        public void DisableTab()
        {
            // A tab with its own Canvas is hidden by disabling the canvas, so its GameObject stays
            // active and its scripts keep running. Otherwise the whole object is deactivated.
            if (GetComponent<Canvas>() != null)
            {
                GetComponent<Canvas>().enabled = false;
            }
            else
            {
                gameObject.SetActive(false);
            }

            // Listeners are told about hiding after the tab is already hidden.
            enableEvent?.Invoke(false);
        }

        public void EnableTab()
        {
            if (GetComponent<Canvas>() != null)
            {
                GetComponent<Canvas>().enabled = true;
            }
            else
            {
                gameObject.SetActive(true);
            }

            GetComponent<Image>().color = tabColor;

            enableEvent?.Invoke(true);
        }
    }
}
