/*
 * A concrete UIListView for Vector3 entries with no added behaviour, usable as a component and
 * findable by type.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxsaRa;
using IxsaRa.UI;

public class PositionListView : UIListView<Vector3> {
}
