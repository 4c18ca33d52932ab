/*
 * Gives the generic text list row a concrete SceneReference type.
 */
using TMPro;
using IxsaRa.Database;
using IxsaRa.UI;

public class SceneListEntry : UITextListEntry<SceneReference>
{
}
