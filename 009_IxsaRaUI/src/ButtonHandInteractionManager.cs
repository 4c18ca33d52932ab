/*
 * Reports a press depth through onDepthChange: 0 while a pointer is down and initialPosition once
 * it is released, so a listener can push a button in and back out. OnClick plays this object's
 * AudioSource.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class ButtonHandInteractionManager : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public float initialPosition = -5f;
        public UnityEvent<float> onDepthChange = new UnityEvent<float>();

        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {

        }


        public void OnPointerDown(PointerEventData eventData)
        {

            onDepthChange.Invoke(0f);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            onDepthChange.Invoke(initialPosition);
        }

        public void OnClick()
        {
            GetComponent<AudioSource>().Play();
        }
    }

}
