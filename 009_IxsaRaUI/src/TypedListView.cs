/*
 * Keeps a list of UI entries in step with a list of values of type T, one instantiated entryPrefab
 * per value under slot. ApplyEntries either updates the entries in place, when the counts match,
 * or destroys and rebuilds all of them. Each entry reports selection, activation and value changes
 * through the handlers attached in AddItem, and the view raises these again as UnityEvents that
 * carry the entry's data. selectedEntry is the entry currently shown as selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class TypedListView<T> : MonoBehaviour
    {
        public GameObject slot;
        public GameObject entryPrefab;

        public UnityEvent<T> OnEntrySelected = new UnityEvent<T>();
        public UnityEvent<T> OnEntryActivated = new UnityEvent<T>();
        public UnityEvent<T, int> OnEntryValueChanged = new UnityEvent<T, int>();
        public UnityEvent OnEntriesChanged = new UnityEvent();

        protected List<T> _entries;
        /// <summary>
        /// Kept index-aligned with _entries, so that entryComponents[i] shows _entries[i]; the
        /// in-place path of ApplyEntries and UpdateAllEntries both depend on this.
        /// </summary>
        protected List<IUIListEntry<T>> entryComponents = new List<IUIListEntry<T>>();

        protected IUIListEntry<T> selectedEntry;

        protected void Awake()
        {
            _entries = new List<T>();
        }

        public void SetEntries(List<T> entries)
        {
            ApplyEntries(entries);
        }

        public List<T> GetEntries()
        {
            return _entries;
        }

        // Clear list content while having the list still available
        public void ClearEntries()
        {
            // Destroys every entry object and empties entryComponents but leaves _entries
            // unchanged, so the next ApplyEntries with a non-empty list finds a count mismatch and
            // rebuilds.
            foreach (var entry in entryComponents)
            {
                entry.Destroy();
            }

            entryComponents.Clear();
        }
        
        // If entries just changed, we skip clearing the list and just check for differences
        // This way we can keep the current selection and focus etc.
        // We are not rebuilding the entire list, since it leads to issues with the selection and focus
        // There might be issues when changing the sorting of the arrays, since then you lose what is
        // selected.
        protected void ApplyEntries(List<T> e)
        {
            // Example: with 3 stored values, 3 entries and a new list of 3, only the positions
            // whose values differ under Equals get SetData, and the selection survives. A new list
            // of 4 instead destroys all entries, builds 4 new ones and clears selectedEntry.
            if (_entries != null && _entries.Count == e.Count && entryComponents.Count == e.Count)
            {
                for (var i = 0; i < e.Count; i++)
                {
                    if (!_entries[i].Equals(e[i]))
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

                selectedEntry = null;
            }

            // StartCoroutine needs an active GameObject, so while the list is hidden this step is
            // left to OnEnable.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(FocusSelectedEntry());
            }

            // Raised on both paths, even when no value differed.
            OnEntriesChanged.Invoke();
        }

        public void UpdateAllEntries()
        {
            for (var i = 0; i < _entries.Count; i++)
            {
                entryComponents[i].SetData(_entries[i]);
            }
        }

        protected void OnEnable()
        {
            StartCoroutine(FocusSelectedEntry());
        }

        protected IEnumerator FocusSelectedEntry()
        {
            yield return null;
        }

        protected void AddItem(T data)
        {
            var entry = Instantiate(entryPrefab, slot.transform).GetComponent<IUIListEntry<T>>();

            if (entry == null)
            {
                throw new Exception("entryPrefab needs a IUIListEntry<T> component");
            }

            entry.SetData(data);

            entry.AddListeners(OnSelect, OnActivate, OnValueChanged);

            entryComponents.Add(entry);
        }

        protected void EditItem(int index, T data)
        {
            var newArray = _entries;
            newArray[index] = data;
            _entries = newArray;
        }

        protected void OnSelect(IUIListEntry<T> entry, int index)
        {
            // Deselects the previous entry before storing the new one, so only one entry is marked
            // selected through this path.
            if (selectedEntry != null)
            {
                selectedEntry.Deselect();
            }

            selectedEntry = entry;
            OnEntrySelected.Invoke(entry.GetData());
        }

        protected void OnActivate(IUIListEntry<T> entry, int index)
        {
            OnEntryActivated.Invoke(entry.GetData());
        }

        protected void OnValueChanged(IUIListEntry<T> entry, int index)
        {
            OnEntryValueChanged.Invoke(entry.GetData(), index);
        }

        public T GetSelected()
        {
            // Needs a selection, since selectedEntry is null before any entry is chosen and after
            // a rebuild.
            return selectedEntry.GetData();
        }

        public void SelectEntry(int index)
        {

        }

        public void FocusEntry(int index)
        {
            if (index < 0 || index >= slot.transform.childCount) return;

            var itemRect = slot.transform.GetChild(index) as RectTransform;
            ScrollViewFocusFunctions.FocusOnItem(gameObject.GetComponent<ScrollRect>(), itemRect);
        }

        // Only applies the visual state of an entry
        protected void ApplySelectedEntryIndex(int index)
        {
            if (selectedEntry != null)
            {
                selectedEntry.Deselect();
            }

            // An out-of-range index such as -1 deselects the old entry and leaves nothing
            // selected, so it works as select-none.
            if (index < 0 || index >= entryComponents.Count)
            {
                selectedEntry = null;
                return;
            }

            var entry = entryComponents[index];

            selectedEntry = entry;

            if (entry != null)
            {
                entry.Select();
                return;
            }

            Debug.Log("No entry found at index " + index);
        }

        protected T GetEntryAtIndex(int index)
        {
            var entry = entryComponents[index];

            if (entry == null)
            {
                return default(T);
            }

            return entry.GetData();
        }
    }
}
