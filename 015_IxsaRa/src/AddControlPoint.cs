using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TelneMex;

public class AddControlPoint : MonoBehaviour
{
    [SerializeField] private ControlPointsPositionListView controlPointsListView;

    private GameObject tooltipGO;
    private GameObject eftGO;

    private void Start()
    {
        Fixture.Reference("MillingTip",(IFixture fixture) => tooltipGO = fixture.gameObject);
        Fixture.Reference("MillingReferencePoint",(IFixture fixture)=>eftGO =  fixture.gameObject);

        GetComponent<Button>().onClick.AddListener(() => AddNewControlPoint());
    }

    private void Update()
    {
        
    }
    /// <summary>
    /// Adds control points to the positional list view
    /// </summary>
    private void AddNewControlPoint()
    {
        // Read out current list
        List<Vector3> currentList = controlPointsListView.GetEntries();
        // Get the position of the tool
        Vector3 newPos = MachineMovement.instance.GetAbsolutePos();
        // Scale the value by factor 1000
        newPos = newPos *= 1000;
        // Create a new list with the new element
        List<Vector3> updatedList = new List<Vector3>();
        foreach (var element in currentList)
        {
            updatedList.Add(element);
        }
        updatedList.Add(newPos);
        // Send the new list to the server
        controlPointsListView.TakeOwnership();
        controlPointsListView.UpdateEntries(updatedList);
    }
}
