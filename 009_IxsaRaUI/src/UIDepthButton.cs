/*
 * A UIButton whose visible button moves along its local z axis. The ButtonHandInteractionManager
 * in its children reports a depth, SetDepth takes ownership and writes the "depth" property, and
 * ApplyDepthChange places the button there. For example, a press gives z 0, and a release gives
 * initialPosition, which is -5 by default.
 */
using UnityEngine;
using UnityEngine.UI;
using TelneMex;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace IxsaRa.UI
{
    public class UIDepthButton : UIButton, IPointerDownHandler, IPointerUpHandler
    {
        NetworkProperty<float> depth;
        private ButtonHandInteractionManager buttonHandInteractionManager;

        protected override void Awake()
        {

            buttonHandInteractionManager = transform.GetComponentInChildren<ButtonHandInteractionManager>();
            buttonHandInteractionManager.onDepthChange.AddListener(SetDepth);

            // Starts at the released depth.
            depth = new NetworkProperty<float>(ApplyDepthChange, buttonHandInteractionManager.initialPosition);
            AddProperty("depth", depth);


            base.Awake();

        }

        private void SetDepth(float value)
        {
            TakeOwnership();
            depth.Set(value);
        }

        private void ApplyDepthChange(float value)
        {
            button.transform.localPosition = new Vector3(0, 0, value);
        }

        public void OnClick()
        {
            GetComponent<AudioSource>().Play();
        }

    }
}
