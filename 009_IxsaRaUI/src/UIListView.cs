/*
 * A generic scroll list that shares its entry list and selected index through the network
 * properties "entries" and "selectedEntryIndex". ApplyEntries updates only the changed entry
 * components when the counts match; otherwise it destroys them and creates new ones from
 * entryPrefab under slot. Both paths then reapply the selected index and, when active, scroll to
 * it a frame later. Entry components report select, activate and value changes through callbacks
 * wired in AddItem. entryComponents and _entries are kept index-aligned, and FocusEntry also
 * relies on slot's children following that order.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using TelneMex;
using System.Collections;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class UIListView<T> : UIScrollView
    {
        /// <summary>
        /// Components are held in the same order as _entries, one per entry.
        /// </summary>
        protected List<IUIListEntry<T>> entryComponents = new List<IUIListEntry<T>>();
        
        /// <summary>
        /// The last applied list; the initial empty list is also the property's starting value.
        /// </summary>
        protected List<T> _entries;
        protected NetworkProperty<List<T>> entries;

        public GameObject entryPrefab;

        protected IUIListEntry<T> selectedEntry;
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        protected NetworkProperty<int> selectedEntryIndex;

        public UnityEvent<T> OnEntrySelected = new UnityEvent<T>();
        public UnityEvent<T> OnEntryActivated = new UnityEvent<T>();
        public UnityEvent<T, int> OnEntryValueChanged = new UnityEvent<T, int>();

        protected NetworkProperty<List<T>> editedField;

        protected override void Awake()
        {
            _entries = new List<T>();
            AddProperty("entries", entries = new NetworkProperty<List<T>>(
                ApplyEntries, _entries
            ));
            AddProperty("selectedEntryIndex", selectedEntryIndex = new NetworkProperty<int>(
                ApplySelectedEntryIndex, -1
            ));
            base.Awake();
        }


        public void SetEntries(List<T> entries)
        {
            this.entries.Set(entries);
        }

        public List<T> GetEntries()
        {
            return _entries;
        }

        public void ClearEntries()
        {
            // Only the components are destroyed; _entries and the stored index stay as they are.
            foreach (var entryComponent in entryComponents)
            {
                entryComponent.Destroy();
            }
            entryComponents.Clear();
        }

        protected void ApplyEntries(List<T> e)
        {
            // In-place updating needs the old list, the new list and the components to share one
            // count. For example, old [a,b,c] and new [a,x,c] call SetData only at index 1.
            if (_entries != null && _entries.Count == e.Count && entryComponents.Count == e.Count)
            {
                for (int i = 0; i < e.Count; i++)
                {
                    if(!_entries[i].Equals(e[i]))
                    {
                        entryComponents[i].SetData(e[i]);
                    }
                }
                _entries = e;
            }
            else
            {
                ClearEntries();
                _entries = e;
                foreach (var entry in _entries)
                {
                    AddItem(entry);
                }
                // The old selected component was destroyed, so the reference is dropped before the
                // selection is reapplied below.
                selectedEntry = null;
            }
            // The selection is restored from the stored index, so the highlight survives a
            // rebuild; an index outside the new list clears it.
            ApplySelectedEntryIndex(selectedEntryIndex.Get());
            // Coroutines cannot start on an inactive object, so OnEnable starts the focus pass
            // instead.
            if (gameObject.activeInHierarchy) 
                StartCoroutine(FocusSelectedEntry());
        }

        public void UpdateAllEntries()
        {
            // Every entry is pushed to its component whether it changed or not; entryComponents
            // must be at least as long as _entries.
            for (int i = 0; i < _entries.Count; i++)
            {
                entryComponents[i].SetData(_entries[i]);
            }
        }

        protected override void OnEnable()
        {
            StartCoroutine(FocusSelectedEntry());
            base.OnEnable();
        }

        protected IEnumerator FocusSelectedEntry()
        {
            // Focusing is delayed one frame, after components created in the current frame.
            yield return null;
            if (selectedEntryIndex.Get() >= 0)
            {
                FocusEntry(selectedEntryIndex.Get());
            }
        }

        protected void AddItem(T data)
        {
            // The entry is instantiated under slot, and a prefab without an IUIListEntry<T>
            // component throws.
            IUIListEntry<T> entryComponent = Instantiate(entryPrefab, slot.transform).GetComponent<IUIListEntry<T>>();
            if (entryComponent == null) throw new Exception("entryPrefab needs a IUIListEntry<T> component");
            entryComponent.SetData(data);
            // Each callback receives the entry component and its index.
            entryComponent.AddListeners(OnSelect, OnActivate, OnValueChanged);
            entryComponents.Add(entryComponent);
        }

        protected void EditItem(int index, T data)
        {
            // A copy of the list from the property is changed and then set, so the stored list
            // stays untouched until the apply step compares it with the new one.
            var entries = new List<T>(this.entries.Get());
            entries[index] = data;
            this.entries.Set(entries);
        }

        protected void OnSelect(IUIListEntry<T> entry, int index)
        {
            if (selectedEntry != null)
            {
                selectedEntry.Deselect();
            }
            selectedEntry = entry;
            // selectedEntry changes locally even if ownership is refused; the index is shared and
            // OnEntrySelected fires only when TakeOwnership returns true.
            if (TakeOwnership())
            {
                selectedEntryIndex.Set(index);
                OnEntrySelected.Invoke(entry.GetData());
            }
        }
        protected void OnActivate(IUIListEntry<T> entry, int index)
        {
            OnEntryActivated.Invoke(entry.GetData());
        }
        protected void OnValueChanged(IUIListEntry<T> entry, int index)
        {
            // The event fires before ownership is taken, and then the local _entries list itself
            // is written back to the property.
            OnEntryValueChanged.Invoke(entry.GetData(), index);
            TakeOwnership();
            entries.Set(_entries);
        }

        public T GetSelected()
        {
            // An entry must be selected, since selectedEntry is null otherwise.
            return selectedEntry.GetData();
        }

        public void SelectEntry(int index)
        {
            // Unlike OnSelect, this writes the index without taking ownership.
            selectedEntryIndex.Set(index);
        }

        public void FocusEntry(int index)
        {
            // The bound check uses slot's child count, not entryComponents.
            if (index < 0 || index >= slot.transform.childCount)
                return;
            RectTransform itemRectTransform = slot.transform.GetChild(index) as RectTransform;
            ScrollRect scrollRect = gameObject.GetComponent<ScrollRect>();
            ScrollViewFocusFunctions.FocusOnItem(scrollRect, itemRectTransform);
            // Passing the new normalized position lets UIScrollView publish it when this side owns
            // the view.
            OnScrollValueChanged(scrollRect.normalizedPosition);
        }

        protected void ApplySelectedEntryIndex(int index)
        {
            if (selectedEntry != null)
            {
                selectedEntry.Deselect();
            }
            // Any out-of-range index, -1 included, clears the selection after deselecting the
            // previous entry.
            if (index < 0 || index >= entryComponents.Count)
            {
                selectedEntry = null;
                return;
            }
            IUIListEntry<T> entry = entryComponents[index];
            selectedEntry = entry;
            if (entry != null)
            {
                entry.Select();
            }
            else
            {
                Debug.Log("No entry found at index " + index);
            }
        }

        
        protected T GetEntryAtIndex(int index)
        {
            // No bounds check is made, so the index must be within entryComponents.
            IUIListEntry<T> entry = entryComponents[index];
            if (entry == null) return default;
            return entry.GetData();
        }

        
    }
}
