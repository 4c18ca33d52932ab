/*
 * Declares a NetworkHierarchyObject with no members of its own.
 */
using UnityEngine;
using TelneMex;

namespace IxsaRa.UI
{
    public class UIHorizontalLayout : NetworkHierarchyObject
    {

    }
}
