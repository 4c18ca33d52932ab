/*
 * On pointer down, takes ownership of the assigned scrollView, and does nothing when none is set.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TelneMex;

namespace IxsaRa.UI
{
    public class ScrollUI : MonoBehaviour, IPointerDownHandler
    {
        public UIScrollView scrollView;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (scrollView != null)
            {
                scrollView.TakeOwnership();
            }
        }
    }
}
