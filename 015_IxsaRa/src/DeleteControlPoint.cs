/*
 * On button click, drops the last control point by copying every entry but the last into a new
 * list and passing it to UpdateEntries, which also refreshes the buttons' enabled states.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeleteControlPoint : MonoBehaviour
{
    [SerializeField] private ControlPointsPositionListView controlPointsListView;

    private GameObject tooltipGO;
    private GameObject eftGO;
    void Start()
    {
        Button button = GetComponent<Button>();
        button.onClick.AddListener(DeleteLastControlPoint);
    }

    private void DeleteLastControlPoint() {
        System.Collections.Generic.List<UnityEngine.Vector3> list = controlPointsListView.GetEntries();

        System.Collections.Generic.List<UnityEngine.Vector3> editedlist = new System.Collections.Generic.List<UnityEngine.Vector3>();
        // On an empty list the bound is -1, so the loop does not run and an empty list is passed
        // on.
        for (int x = 0; x < list.Count - 1; x++){
            editedlist.Add(list[x]);
        } //remove last entry

        controlPointsListView.TakeOwnership();
        controlPointsListView.UpdateEntries(editedlist);

    }
}
