/*
 * Networked target marker that the task manager spawns, counts and collects: it syncs its order
 * (also read as group), owning task id and state, and shows the state as mesh visibility and
 * color. It may start before the TaskManager exists, so Update polls until the instance appears
 * and then registers its parent object once with the manager and the camera raycast registry;
 * OnDestroy removes that parent again. The order label shows only for orders above -1 while text
 * is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using TelneMex;
using IxsaRa.Core;

namespace vBELTARIA
{
    public class TaskTargetObj : NetworkObject
    {
        public enum State
        {
            ACTIVE,
            INACTIVE,
            DISABLED
        }

        /// <summary>
        /// Created with -1 as its starting value, which means no order and keeps the label hidden.
        /// </summary>
        NetworkProperty<int> group;
        private NetworkProperty<string> taskID;
        private NetworkProperty<State> targetState;

        [SerializeField] private Color inactiveColor;
        [SerializeField] private Color activeColor;
        [SerializeField] private TMP_Text orderText;

        private bool textEnabled;
        /// <summary>
        /// Set once Init has run, so registration happens a single time.
        /// </summary>
        private bool initialized;

        protected override void Awake()
        {
            group = new NetworkProperty<int>(ApplyGroup, -1);
            taskID = new NetworkProperty<string>(ApplyTaskID);
            targetState = new NetworkProperty<State>(ApplyState);

            AddProperty("group", group);
            AddProperty("taskID", taskID);
            AddProperty("targetState", targetState);

            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
        }

        void Update()
        {
            if (!initialized && TaskManager.instance != null)
            {
                Init();
            }
        }

        /// <summary>
        /// The parent object is what the manager tracks, parents and destroys, not this child.
        /// </summary>
        private void Init()
        {
            TaskManager.instance.AddTargetObj(gameObject.transform.parent.gameObject);
            EnableText(TaskManager.instance.GetTaskMode() == TaskManager.TaskMode.EDIT);

            CameraRaycastObjectRegistration.instance.RegisterObject(gameObject, true);
            initialized = true;
        }


        protected override void OnDestroy()
        {
            TaskManager.instance.RemoveTargetObj(gameObject.transform.parent.gameObject);

            base.OnDestroy();
        }

        #region TargetOrder

        public void SetOrder(int newOrder)
        {
            group.Set(newOrder);
        }

        public int GetOrder()
        {
            return group.Get();
        }

        /// <summary>
        /// The label text always updates, but it is visible only when the order is above -1 and
        /// text is enabled.
        /// </summary>
        private void ApplyGroup(int newOrder)
        {
            if (orderText == null)
            {
                return;
            }
            orderText.text = newOrder.ToString();
            orderText.enabled = newOrder > -1 && textEnabled;
        }

        public int GetGroup()
        {
            return group.Get();
        }
        #endregion

        public void SetTaskID(string newID)
        {
            taskID.Set(newID);
        }

        private void ApplyTaskID(string newID)
        {

        }

        public string GetTaskID()
        {
            return taskID.Get();
        }

        public void SetState(State newState)
        {
            targetState.Set(newState);
        }

        /// <summary>
        /// DISABLED hides the mesh; ACTIVE and INACTIVE show it with their own color.
        /// </summary>
        private void ApplyState(State targetState)
        {
            if (targetState == State.DISABLED)
            {
                GetComponent<MeshRenderer>().enabled = false;
            }
            else if (targetState == State.ACTIVE)
            {
                GetComponent<MeshRenderer>().enabled = true;
                GetComponent<MeshRenderer>().material.color = activeColor;
            }
            else if (targetState == State.INACTIVE)
            {
                GetComponent<MeshRenderer>().enabled = true;
                GetComponent<MeshRenderer>().material.color = inactiveColor;
            }
        }

        public State GetState()
        {
            return targetState.Get();
        }

        /// <summary>
        /// INACTIVE is the waiting state that ApplyActiveTargetGroup can turn ACTIVE.
        /// </summary>
        public void TargetReset()
        {
            SetState(State.INACTIVE);
        }


        /// <summary>
        /// The interactable is searched upward from this object; without one the call does nothing.
        /// </summary>
        public void EnableDragging(bool enable)
        {
            IxsaRaRayInteractable dragHandle = GetComponentInParent<IxsaRaRayInteractable>();
            if (dragHandle == null)
            {
                return;
            }

            dragHandle.SetEnabledFlag(enable);
        }

        /// <summary>
        /// The flag is stored even when the label stays untouched, so a later ApplyGroup with an
        /// order above -1 uses it.
        /// </summary>
        public void EnableText(bool enable)
        {
            textEnabled = enable;
            if (orderText != null && group.Get() > -1)
            {
                orderText.enabled = enable;
            }
        }
    }
}
