/*
 * On Start, finds a child PositionListView and logs its entry value-changed and activation events.
 * It then fills the list with five random vectors, each component between -0.3 and 0.3, and
 * Populate takes ownership of the view and sets them. If no view is found, it logs and stops
 * before building the list, so Populate would then have no view to use.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.UI;

/*
 * Houses the "dummy" interactions regarding the Microscopic Drilling Systems
 */

public class PositionsTest : MonoBehaviour
{
    List<Vector3> list;
    PositionListView listView;
    public TMPro.TMP_Text debugText;
    // Start is called before the first frame update
    public void Start() {
        this.listView = GetComponentInChildren<PositionListView>();
        if (!listView) {
            Debug.Log("SceneListView not found");
            return;
        }

        this.listView.OnEntryValueChanged.AddListener((Vector3 entry, int index) => {
            Debug.Log("ENTRY CHANGED: "+entry.ToString()+" // "+index.ToString());
        });
        this.listView.OnEntryActivated.AddListener((Vector3 entry) => {
            Debug.Log("ENTRY ACTIVATED: " + entry.ToString());
        });

        list = new List<Vector3>();
        for (int i = 0; i < 5; i++) {
            list.Add(
                new Vector3 {
                    x = Random.Range(-0.3f, 0.3f),
                    y = Random.Range(-0.3f, 0.3f),
                    z = Random.Range(-0.3f, 0.3f)
                });
        }

        Populate();
    }

    public void Populate() {
        // Ownership is taken before SetEntries, as the other list views here do before changing
        // shared state.
        this.listView.TakeOwnership();
        this.listView.SetEntries(this.list);
    }
}
