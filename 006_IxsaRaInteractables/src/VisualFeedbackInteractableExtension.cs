/*
 * Turns lists of GameObjects and Behaviours on and off to match the networked interaction state of
 * a BaseInteractable. Start subscribes to the state's locked, hovered, selected and activated
 * change events. Each event re-runs EvaluateFeedback, which recomputes all five feedback groups
 * from the derived flags. The flags apply override rules: a lock can hide hover and select, and
 * select can hide hover, while activation is never overridden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace IxsaRa.Interactables
{
    [RequireComponent(typeof(BaseInteractable))]
    public class VisualFeedbackInteractableExtension : MonoBehaviour
    {
        BaseInteractable interactable;

        /// <summary>
        /// Fetched from the interactable on every access rather than cached.
        /// </summary>
        NetworkInteractableState networkState => interactable.GetNetworkState();
        bool isLocked => networkState.isLocked;
        bool isHovered
        {
            get 
            { 
                if (lockedOverridesAll && isLocked)
                    return false;
                
                // isSelected already applies the lock rule, so this check only matters when the
                // item is unlocked or lockedOverridesAll is off.
                if (selectOverridesHover && isSelected)
                    return false;
                
                return networkState.isHovered;
            }
        }
        bool isSelected 
        {
            get
            {
                if (lockedOverridesAll && isLocked)
                    return false;

                return networkState.isSelected;
            }
        }
        bool isActivated => networkState.isActivated;
        
        /// <summary>
        /// Uses the overridden flags. A locked, hovered item with lockedOverridesAll on shows lock
        /// feedback only; with it off, both hover and lock feedback show and idle stays off.
        /// </summary>
        bool isIdle => !isLocked && !isHovered && !isSelected && !isActivated;

        /// <summary>
        /// For example, an item hovered and selected at once shows only select feedback while this
        /// is on.
        /// </summary>
        public bool selectOverridesHover = true;
        public bool lockedOverridesAll = true;

        [Header("Feedback GameObjects")]
        public List<GameObject> idleFeedbackGameObjects = new();
        public List<GameObject> hoverFeedbackGameObjects = new();
        public List<GameObject> selectFeedbackGameObjects = new();
        public List<GameObject> activateFeedbackGameObjects = new();
        public List<GameObject> lockFeedbackGameObjects = new();

        [Header("Feedback Behaviours")]
        public List<Behaviour> idleFeedbackBehaviours = new();
        public List<Behaviour> hoverFeedbackBehaviours = new();
        public List<Behaviour> selectFeedbackBehaviours = new();
        public List<Behaviour> activateFeedbackBehaviours = new();
        public List<Behaviour> lockFeedbackBehaviours = new();

        private void Start()
        {
            interactable = GetComponent<BaseInteractable>();
            
            networkState.isLockedChanged.AddListener(OnLockedChanged);
            networkState.isHoveredChanged.AddListener(OnHoveredChanged);
            networkState.isSelectedChanged.AddListener(OnSelectedChanged);
            networkState.isActivatedChanged.AddListener(OnActivatedChanged);

            // Applies the current state once, so feedback is correct before any change event
            // arrives.
            EvaluateFeedback();
        }
        
        /// <summary>
        /// The handlers are protected and virtual so subclasses can react to single changes; the
        /// base versions just re-evaluate everything.
        /// </summary>
        protected virtual void OnActivatedChanged(bool a)
        {
            EvaluateFeedback();
        }

        protected virtual void OnSelectedChanged(bool a)
        {
            EvaluateFeedback();
        }

        protected virtual void OnHoveredChanged(bool a)
        {
            EvaluateFeedback();
        }

        protected virtual void OnLockedChanged(bool a)
        {
            EvaluateFeedback();
        }

        protected virtual void EvaluateFeedback()
        {

            // If an object sits in several lists, the last loop to reach it decides its state, and
            // idle runs last.
            foreach (GameObject feedbackObject in hoverFeedbackGameObjects)
                feedbackObject.SetActive(isHovered);

            foreach (Behaviour feedbackBehaviour in hoverFeedbackBehaviours)
                feedbackBehaviour.enabled = isHovered;

            foreach (GameObject feedbackObject in selectFeedbackGameObjects)
                feedbackObject.SetActive(isSelected);

            foreach (Behaviour feedbackBehaviour in selectFeedbackBehaviours)
                feedbackBehaviour.enabled = isSelected;

            foreach (GameObject feedbackObject in activateFeedbackGameObjects)
                feedbackObject.SetActive(isActivated);

            foreach (Behaviour feedbackBehaviour in activateFeedbackBehaviours)
                feedbackBehaviour.enabled = isActivated;

            foreach (GameObject feedbackObject in lockFeedbackGameObjects)
                feedbackObject.SetActive(isLocked);

            foreach (Behaviour feedbackBehaviour in lockFeedbackBehaviours)
                feedbackBehaviour.enabled = isLocked;

            foreach (GameObject feedbackObject in idleFeedbackGameObjects)
                feedbackObject.SetActive(isIdle);

            foreach (Behaviour feedbackBehaviour in idleFeedbackBehaviours)
                feedbackBehaviour.enabled = isIdle;
        }
    }
}
