/*
 * Tracks the nozzle's trigger contacts and shares them through four networked int properties. The
 * trackers count the colliders overlapping right now, both in total and those tagged
 * CriticalCollisionObject. The counters count collision episodes and rise only when a tracker goes
 * up from zero. Only the client that owns ArmController changes these values, and it must first
 * take ownership of this object. The property apply callbacks raise events: a tracker change
 * recomputes the None/Uncritical/Critical state and fires nozzleCollisonEvent, and a counter
 * change forwards the new count.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace vBELTARIA
{
    public class CollisionControl : TelneMex.NetworkObject
    {
        /// <summary>
        /// Set by the first instance to wake; later instances do not replace it.
        /// </summary>
        public static CollisionControl instance;
        protected override void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            totalCollisionTracker = new TelneMex.NetworkProperty<int>(ApplyTotalCollisionTracker);
            criticalCollisionTracker = new TelneMex.NetworkProperty<int>(ApplyCriticalCollisionTracker);
            totalCollisionCounter = new TelneMex.NetworkProperty<int>(ApplyTotalCollisionCounter);
            criticalCollisionCounter = new TelneMex.NetworkProperty<int>(ApplyCriticalCollisionCounter);

            this.AddProperty("totalCollisionTracker", this.totalCollisionTracker);
            this.AddProperty("criticalCollisionTracker", this.criticalCollisionTracker);
            this.AddProperty("totalCollisionCounter", this.totalCollisionCounter);
            this.AddProperty("criticalCollisionCounter", this.criticalCollisionCounter);
            base.Awake();
        }

        private TelneMex.NetworkProperty<int> totalCollisionTracker;
        private TelneMex.NetworkProperty<int> criticalCollisionTracker;
        private TelneMex.NetworkProperty<int> totalCollisionCounter;
        private TelneMex.NetworkProperty<int> criticalCollisionCounter;

        /// <summary>
        /// Fired on every tracker change, so it can repeat the same type, for example when the
        /// total goes from 1 to 2.
        /// </summary>
        public UnityEvent<collisionType> nozzleCollisonEvent = new UnityEvent<collisionType>();
        public UnityEvent<int> totalCollisionCounterChanged = new UnityEvent<int>();
        public UnityEvent<int> criticalCollisionCounterChanged = new UnityEvent<int>();

        /// <summary>
        /// Objects in this list are ignored on both enter and exit, which keeps the trackers
        /// balanced.
        /// </summary>
        public List<GameObject> excludeFromCollision = new List<GameObject>();

        public enum collisionType
        {
            None,
            Uncritical,
            Critical
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!ArmController.instance.IsOwnedByMe())
            {
                return;
            }
            if (excludeFromCollision.Contains(other.gameObject))
            {
                return;
            }
            // If ownership cannot be taken, the contact is dropped and not counted.
            if (!TakeOwnership())
            {
                return;
            }
            if (other.gameObject.tag == "CriticalCollisionObject")
            {
                // On the first critical contact the tracker is 0, so the counter goes up and the
                // tracker becomes 1. A second overlapping critical object only raises the tracker
                // to 2.
                if (criticalCollisionTracker.Get() == 0)
                {
                    criticalCollisionCounter.Set(criticalCollisionCounter.Get() + 1);
                }
                criticalCollisionTracker.Set(criticalCollisionTracker.Get() + 1);
            }
            // Critical contacts are also counted in the total.
            if (totalCollisionTracker.Get() == 0)
            {
                totalCollisionCounter.Set(totalCollisionCounter.Get() + 1);
            }
            totalCollisionTracker.Set(totalCollisionTracker.Get() + 1);
        }

        private void OnTriggerExit(Collider other)
        {
            if (!ArmController.instance.IsOwnedByMe())
            {
                return;
            }
            if (excludeFromCollision.Contains(other.gameObject))
            {
                return;
            }
            if (!TakeOwnership())
            {
                return;
            }
            // The check above zero keeps the count from going negative when an exit arrives
            // without a counted enter, for example one that happened while another client owned
            // the arm.
            if (totalCollisionTracker.Get() > 0)
            {
                totalCollisionTracker.Set(totalCollisionTracker.Get() - 1);
            }
            if (other.gameObject.tag == "CriticalCollisionObject" && criticalCollisionTracker.Get() > 0)
            {
                criticalCollisionTracker.Set(criticalCollisionTracker.Get() - 1);
            }
        }

        private void ApplyTotalCollisionTracker(int count)
        {
            UpdateCollisionEvent();
        }

        private void ApplyCriticalCollisionTracker(int count)
        {
            UpdateCollisionEvent();
        }

        private void ApplyTotalCollisionCounter(int count)
        {
            totalCollisionCounterChanged.Invoke(count);
        }

        private void ApplyCriticalCollisionCounter(int count)
        {
            criticalCollisionCounterChanged.Invoke(count);
        }

        /// <summary>
        /// Order of precedence: a total of zero gives None; otherwise any critical contact gives
        /// Critical, else Uncritical.
        /// </summary>
        private void UpdateCollisionEvent()
        {
            if (totalCollisionTracker.Get() == 0)
            {
                nozzleCollisonEvent.Invoke(collisionType.None);
                return;
            }
            if (criticalCollisionTracker.Get() == 0)
            {
                nozzleCollisonEvent.Invoke(collisionType.Uncritical);
                return;
            }
            nozzleCollisonEvent.Invoke(collisionType.Critical);
        }

        public int GetTotalCollisionCount()
        {
            return totalCollisionCounter.Get();
        }

        public int GetCriticalCollisionCount()
        {
            return criticalCollisionCounter.Get();
        }

        /// <summary>
        /// Only the episode counters are cleared. Current contacts stay tracked, so the next
        /// increment waits until the tracker falls back to zero.
        /// </summary>
        public void ResetCollisionCounter()
        {
            if (!TakeOwnership())
            {
                return;
            }
            criticalCollisionCounter.Set(0);
            totalCollisionCounter.Set(0);
        }

        /// <summary>
        /// Uses the same precedence as UpdateCollisionEvent but returns the result instead of
        /// firing it.
        /// </summary>
        public collisionType GetCollisionType()
        {
            if (totalCollisionTracker.Get() == 0)
            {
                return collisionType.None;
            }
            if (criticalCollisionTracker.Get() == 0)
            {
                return collisionType.Uncritical;
            }
            return collisionType.Critical;
        }
    }
}
