/*
 * Holds lock, hover, select and activate flags for an interactable. For each flag it raises a bool
 * change event plus a start or end event. Before a NetworkObject is registered and reports ready,
 * it works locally: updates apply at once, and the lock is a plain field. Register wraps the
 * hover, select and activate flags in NetworkAggregateProperty instances seeded with the current
 * values, using the same change handlers the local path calls. Once OnReady has run, updates go
 * through SetIfChanged, and lock queries and changes defer to the NetworkObject.
 */
using System;
using TelneMex;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Interactables
{
    [Serializable]
    public class NetworkInteractableState
    {
        // Locked logic
        public bool isOwnedByMe
        {
            get
            {
                // Until ready, the local side counts as the owner.
                if (!isReady)
                    return true;

                return networkObject.IsOwnedByMe();
            }
        }

        public bool isLocked
        {
            get
            {
                return isLockedByMe || isLockedByOther;
            }
        }
        public bool isLockedByOther
        {
            get
            {
                if (!isReady)
                    return false;

                return networkObject.IsLockedByOther();
            }
        }
        public bool isLockedByMe
        {
            get
            {
                // Before ready, only the local field is reported. Once isReady is set,
                // localLockState is no longer consulted.
                if (!isReady)
                    return localLockState;

                return networkObject.IsLockedByMe();
            }
        }
        private bool localLockState;

        public UnityEvent<bool> isLockedChanged = new UnityEvent<bool>();
        public UnityEvent lockStart = new UnityEvent();
        public UnityEvent lockEnd = new UnityEvent();


        // Hover logic
        public bool isHovered { get; private set; }
        public UnityEvent<bool> isHoveredChanged = new UnityEvent<bool>();
        public UnityEvent hoverStart = new UnityEvent();
        public UnityEvent hoverEnd = new UnityEvent();
        private NetworkAggregateProperty<bool> isHoveredProperty;


        // Select logic
        public bool isSelected { get; private set; }
        public UnityEvent<bool> isSelectedChanged = new UnityEvent<bool>();
        public UnityEvent selectStart = new UnityEvent();
        public UnityEvent selectEnd = new UnityEvent();
        private NetworkAggregateProperty<bool> isSelectedProperty;


        // Activate logic
        public bool isActivated { get; private set; }
        public UnityEvent<bool> isActivatedChanged = new UnityEvent<bool>();
        public UnityEvent activateStart = new UnityEvent();
        public UnityEvent activateEnd = new UnityEvent();
        private NetworkAggregateProperty<bool> isActivatedProperty;


        private bool isReady;
        private NetworkObject networkObject;


        public NetworkInteractableState()
        {
            isHovered = false;
            isSelected = false;
            isActivated = false;
        }


        // Setters
        public void SetLocked(bool state, Action<bool> lockCallback = null)
        {
            // Before ready, only the local field changes: no lock events fire and lockCallback is
            // not invoked.
            if(!isReady)
            {
                localLockState = state;
                return;
            }

            // A lock is requested only when nobody holds it. If another peer holds it, nothing
            // happens and lockCallback is never called.
            if (state && !isLockedByMe && !isLockedByOther)
            {
                networkObject.Lock(lockCallback);
            }
            else if (!state && isLockedByMe)
            {
                // Unlock is sent only when this side holds the lock, so releasing a lock held by
                // someone else does nothing.
                networkObject.Unlock();
            }
        }

        public void UpdateIsHovered(bool isHovered)
        {
            // Once ready, change detection is left to the property. On the local path, the
            // equality check keeps repeated values from re-raising events.
            if (isReady)
            {
                isHoveredProperty.SetIfChanged(isHovered);
            }
            else if (isHovered != this.isHovered)
            {
                OnIsHoveredPropertyChanged(isHovered);
            }
        }

        public void UpdateIsSelected(bool isSelected)
        {
            if (isReady)
            {
                isSelectedProperty.SetIfChanged(isSelected);
            }
            else if (isSelected != this.isSelected)
            {
                OnIsSelectedPropertyChanged(isSelected);
            }
        }

        public void UpdateIsActivated(bool isActivated)
        {
            if (isReady)
            {
                isActivatedProperty.SetIfChanged(isActivated);
            }
            else if (isActivated != this.isActivated)
            {
                OnIsActivatedPropertyChanged(isActivated);
            }
        }

        public void Register(NetworkObject networkObject)
        {
            this.networkObject = networkObject;
            // isReady stays false until WhenReady runs OnReady. Between Register and that point,
            // updates still take the local path even though the properties already exist.
            networkObject.WhenReady(OnReady);

            // Seeding with the current value carries any state set before registration into the
            // property's initial value.
            isHoveredProperty = new NetworkAggregateProperty<bool>(OnIsHoveredPropertyChanged, isHovered);
            networkObject.AddProperty("isHoveredProperty", isHoveredProperty);

            isSelectedProperty = new NetworkAggregateProperty<bool>(OnIsSelectedPropertyChanged, isSelected);
            networkObject.AddProperty("isSelectedProperty", isSelectedProperty);

            isActivatedProperty = new NetworkAggregateProperty<bool>(OnIsActivatedPropertyChanged, isActivated);
            networkObject.AddProperty("isActivatedProperty", isActivatedProperty);
        }

        private void OnReady()
        {
            isReady = true;
            networkObject.lockChange.AddListener(OnLockedChanged);
        }

        private void OnLockedChanged()
        {
            isLockedChanged.Invoke(isLocked);
            // isLockedChanged fires on every lockChange notification, whether or not isLocked
            // actually flipped.
            if (isLocked)
                lockStart.Invoke();
            else
                lockEnd.Invoke();
        }

        private void OnIsHoveredPropertyChanged(bool state)
        {
            // The field is set before the events fire, so listeners that read isHovered see the
            // new value.
            isHovered = state;
            isHoveredChanged.Invoke(state);

            if (isHovered)
                hoverStart.Invoke();
            else
                hoverEnd.Invoke();
        }

        private void OnIsSelectedPropertyChanged(bool state)
        {
            isSelected = state;
            isSelectedChanged.Invoke(state);

            if (isSelected)
                selectStart.Invoke();
            else
                selectEnd.Invoke();
        }

        private void OnIsActivatedPropertyChanged(bool state)
        {
            isActivated = state;
            isActivatedChanged.Invoke(state);

            if (isActivated)
                activateStart.Invoke();
            else
                activateEnd.Invoke();
        }
    }
}
