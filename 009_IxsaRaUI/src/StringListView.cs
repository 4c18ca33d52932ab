/*
 * Closes the generic typed list view over strings without adding members.
 */
using UnityEngine;

namespace IxsaRa.UI {
    public class StringListView : TypedListView<string> {
    }
}
