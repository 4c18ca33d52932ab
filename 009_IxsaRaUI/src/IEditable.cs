using UnityEngine;

namespace IxsaRa.UI
{
    /// <summary>
    /// An object that can open an editor panel for itself.
    /// </summary>
    public interface IEditable
    {
        GameObject OpenEditor();
    }
}
