/*
 * Specializes the generic text list entry for strings, adding no members.
 */
using UnityEngine;

namespace IxsaRa.UI {
    public class StringListEntry : UITextListEntry<string> {
    }
}
