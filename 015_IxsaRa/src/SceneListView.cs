/*
 * Closes the generic list view over SceneReference items.
 */
using TMPro;
using UnityEngine;
using IxsaRa.Database;
using IxsaRa.UI;

public class SceneListView : UIListView<SceneReference>
{
}
