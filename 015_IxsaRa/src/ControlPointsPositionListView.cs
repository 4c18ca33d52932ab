/*
 * A control-point list view that enables its buttons by entry count: add below three entries,
 * delete when at least one exists, and calculate at three or more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxsaRa;
using IxsaRa.UI;

public class ControlPointsPositionListView : UIListView<Vector3> {
    // Referenzen
    public UIButton addButton;
    public UIButton deleteButton;
    public UIButton calculateButton;

    protected override void Start() {
        base.Start();
        // Calculate starts disabled and is enabled only when UpdateEntries sees at least three
        // entries.
        calculateButton.SetInteractable(false);
    }

    public void UpdateEntries(List<Vector3> e) {
        SetEntries(e);

        addButton.TakeOwnership();
        deleteButton.TakeOwnership();
        calculateButton.TakeOwnership();

        // For example, two entries enable add and delete and disable calculate; three disable add
        // and enable calculate.
        addButton.SetInteractable(_entries.Count < 3);
        deleteButton.SetInteractable(_entries.Count > 0);
        calculateButton.SetInteractable(_entries.Count >= 3);
    }
}
