/*
 * Keeps a set of named sections under a scroll view's "Content" object, each a section prefab
 * instance that may have a spacer prefab instance above it as its heading. Both dictionaries are
 * keyed by the same section name, and that name is also the spacer's label. Section grids are
 * registered with the ScrollViewScaler on this object so their cell sizes follow the view width.
 * Sorting detaches children and re-parents them in order, because each re-parented child is
 * appended after the existing ones.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxsaRa.Utility;

namespace IxsaRa.OldUI
{
    public class ScrollViewManager : MonoBehaviour
    {
        /// <summary>
        /// Section name to section instance; a name appears here at most once, because
        /// CreateSection returns early on duplicates.
        /// </summary>
        private Dictionary<string, GameObject> sectionsDict = new Dictionary<string, GameObject>();
        /// <summary>
        /// Holds only the sections created with a spacer, so a lookup for a name may miss even when
        /// the section exists.
        /// </summary>
        private Dictionary<string, GameObject> spacerDict = new Dictionary<string, GameObject>();
        public GameObject sectionPrefab;
        public GameObject spacerPrefab;
        private GameObject contentObj;

        private void Awake()
        {
            if (contentObj == null)
            {
                contentObj = gameObject.FindRecursive("Content");
            }

        }

        /// <summary>
        /// The spacer is instantiated before the section, so before any sort it sits directly above
        /// the section it labels. Requires a ScrollViewScaler on this same object.
        /// </summary>
        public void CreateSection(string name, bool withSpacer = true, bool sorted = true)
        {
            if (sectionsDict.ContainsKey(name))
            {
                return;
            }

            // Looked up again here because this method can run before Awake has found Content.
            if (contentObj == null)
            {
                contentObj = gameObject.FindRecursive("Content");
            }
            if (withSpacer)
            {
                GameObject spacer = Instantiate(spacerPrefab);
                spacer.transform.SetParent(contentObj.transform, false);
                spacer.GetComponent<ScrollViewSpacer>().SetText(name);
                spacerDict.Add(name, spacer);

            }


            GameObject section = Instantiate(sectionPrefab);
            section.transform.SetParent(contentObj.transform, false);
            GetComponent<ScrollViewScaler>().AddGridLayout(section);

            sectionsDict.Add(name, section);

            // With sorted false, the new section stays at the end of Content until SortSections is
            // called.
            if (sorted)
            {
                SortSections();
            }



        }

        public void DeleteSection(string name)
        {
            if (!sectionsDict.ContainsKey(name))
            {
                return;
            }

            // Sections created with withSpacer false have no spacer entry, so this check is
            // needed.
            if (spacerDict.ContainsKey(name))
            {
                GameObject spacerTemp = spacerDict[name];
                spacerDict.Remove(name);
                Destroy(spacerTemp);
            }
            GameObject sectionTemp = sectionsDict[name];
            sectionsDict.Remove(name);
            // Unregistered from the scaler before Destroy so later resizes do not keep it in their
            // grid list.
            GetComponent<ScrollViewScaler>().RemoveGridLayout(sectionTemp);
            Destroy(sectionTemp);
        }

        public void DeleteAllSections()
        {
            // Keys are copied first because DeleteSection removes entries, and removing from a
            // dictionary while enumerating it throws.
            List<string> listOfKeys = new List<string>(sectionsDict.Keys);

            for (int i = 0; i < listOfKeys.Count; i++)
            {
                DeleteSection(listOfKeys[i]);
            }
        }

        /// <summary>
        /// An unknown section name creates the section with default arguments, so it gets a spacer
        /// and a full sort.
        /// </summary>
        public void AddPanelToSection(string sectionName, GameObject panel)
        {
            if (!sectionsDict.ContainsKey(sectionName))
            {
                CreateSection(sectionName);
            }

            panel.transform.SetParent(sectionsDict[sectionName].transform, false);
        }

        /// <summary>
        /// Names from both dictionaries are merged without duplicates, sorted with the default
        /// string comparer, then re-attached per name as spacer followed by section. Example:
        /// sections "B" and "A", both with spacers, end up as spacer A, section A, spacer B,
        /// section B.
        /// </summary>
        public void SortSections()
        {
            List<string> names = new List<string>();

            foreach (KeyValuePair<string, GameObject> x in sectionsDict)
            {
                // Detaching everything first lets each SetParent below append the object at the
                // end of Content in sorted order.
                x.Value.transform.SetParent(null, false);
                names.Add(x.Key);
            }
            foreach (KeyValuePair<string, GameObject> x in spacerDict)
            {
                x.Value.transform.SetParent(null, false);
                if (!names.Contains(x.Key))
                {
                    names.Add(x.Key);
                }
            }


            names.Sort();

            foreach (string name in names)
            {
                if (spacerDict.ContainsKey(name))
                {
                    spacerDict[name].transform.SetParent(contentObj.transform, false);
                }
                if (sectionsDict.ContainsKey(name))
                {
                    sectionsDict[name].transform.SetParent(contentObj.transform, false);
                }

            }
        }

        public void SortPanelInSection(string sectionName, System.Comparison<GameObject> sortFunction)
        {
            if (!sectionsDict.ContainsKey(sectionName))
            {
                return;
            }


            GameObject section = sectionsDict[sectionName];
            // Panels are detached and re-attached in comparison order so that the new order of the
            // section's children matches the sorted list.
            List<GameObject> panels = section.GetChildrenAsList();
            foreach (GameObject panel in panels)
            {
                panel.transform.SetParent(null, false);
            }
            // List.Sort is not stable, so panels the comparison treats as equal may swap places.
            panels.Sort(sortFunction);
            foreach (GameObject panel in panels)
            {
                panel.transform.SetParent(section.transform, false);
            }
        }
        /// <summary>
        /// SortPanelInSection does not change the dictionary, so enumerating its keys directly is
        /// allowed here.
        /// </summary>
        public void SortPanelInAllSections(System.Comparison<GameObject> sortFunction)
        {
            foreach (string key in sectionsDict.Keys)
            {
                SortPanelInSection(key, sortFunction);
            }
        }
    }
}
