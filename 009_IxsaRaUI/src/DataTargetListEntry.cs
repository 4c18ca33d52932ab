/*
 * A list entry button for PropertyObject items that points the nearest parent IDataTarget at the
 * item it is given and turns input into list callbacks. Two clicks less than 0.3 seconds apart
 * call the activate listener, and the base's onSelected event calls the select listener; both pass
 * the entry's current sibling index.
 */
using UnityEngine;
using TelneMex;
using IxsaRa.UI;

namespace IxsaRa.UI
{
    public class DataTargetListEntry<T>: StyledSelectableButton,IUIListEntry<T>
        where T: PropertyObject
    {
        private T data;

        /// <summary>
        /// Largest gap in seconds between two clicks that still counts as a double click.
        /// </summary>
        private float doubleClickThreshold = 0.3f;
        /// <summary>
        /// Time of the last unpaired click; set back to 0 after a double click so a third quick
        /// click starts a new pair.
        /// </summary>
        private float lastClickTime;

        IDataTarget target;

        protected override void Awake()
        {
            base.Awake();
            //check for an IDataTarget in parents
            target = GetComponentInParent<IDataTarget>();
            // Logs and leaves target null when no parent implements IDataTarget.
            if (target == null)
            {
                Debug.LogError("DataTargetListEntry needs an IDataTarget component on some parent");
                return;
            }
        }

        public void SetData(T _data)
        {
            this.data = _data;

            Debug.Log("PoiListEntry update target! "+data);

            // Entries under the same parent find the same target, so the last entry given data
            // decides what that target holds.
            target.SetTarget(data);            
        }
        public void Init()
        {
        }

        public T GetData()
        {
            return data;
        }
        public override void Select()
        {
            // Only sets the flag; the base Select is not called.
            selected = true;
        }
        public void Deselect()
        {
            selected = false;
        }

        public void Destroy()
        {
            // DestroyImmediate removes the object at once rather than at the end of the frame.
            DestroyImmediate(this.gameObject);
        }

        



        public void AddListeners(System.Action<IUIListEntry<T>,int> selectListener,
            System.Action < IUIListEntry<T>, int> activateListener,
            System.Action < IUIListEntry<T>, int> valueChangedListener)
        {
            // Example: clicks at 2.00 s and 2.20 s are 0.20 s apart, under 0.3, so the second one
            // activates; a second click at 2.50 s would only record its time.
            onClick.AddListener(()=> {

                if(Time.time-lastClickTime<doubleClickThreshold)
                {
                    lastClickTime = 0;
                    activateListener(this,gameObject.transform.GetSiblingIndex());
                }
                else
                {
                    lastClickTime = Time.time;
                }

            });


            

            // The index is read when the event fires, so it follows any reordering of the
            // siblings.
            onSelected.AddListener(()=> { selectListener(this, gameObject.transform.GetSiblingIndex()); });
        }
    }
}
