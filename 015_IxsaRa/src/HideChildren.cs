/*
 * Hides and shows the direct children of this object, either all together or one child by name.
 * hiddenChildren holds the children hidden one at a time, so a named child can be shown again. The
 * list is created in Start, so neither toggle may run before Start.
 */
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;

public class HideChildren : MonoBehaviour
{

    public bool isHidden = false;

    private List<GameObject> hiddenChildren;

    // Start is called before the first frame update
    void Start()
    {
        hiddenChildren = new List<GameObject>();
    }


    public bool ToggleHide()
    {
        
        for (int i = 0; i < transform.childCount; i++)
        {
            // Children are set active to the old isHidden value: a hidden group is shown, and a
            // visible group is hidden.
            transform.GetChild(i).gameObject.SetActive(isHidden);
            if(isHidden)
            {
                // Showing everything also clears the individual-hide records for each child.
                hiddenChildren.Remove(transform.GetChild(i).gameObject);
            }
        }

        isHidden = !isHidden;

        return isHidden;
    }

    public bool ToggleHide(string name)
    {
        // While the whole group is hidden, named toggles do nothing and report hidden.
        if(isHidden)
        {
            return true;
        }

        GameObject hidingObject = null;

        for (int i = 0; i < transform.childCount; i++)
        {
            // If several children share the name, the last one in sibling order is used.
            if(transform.GetChild(i).name == name)
            {
                hidingObject = transform.GetChild(i).gameObject;
            }
        }

        if(hidingObject == null)
        {
            // False covers both a missing child and a child that is now shown.
            return false;
        }

        // A recorded child is shown again and forgotten. Otherwise it is hidden and recorded, and
        // the return value is its new hidden state.
        if (hiddenChildren.Contains(hidingObject))
        {
            hidingObject.SetActive(true);
            hiddenChildren.Remove(hidingObject);
            return false;
        }
        else
        { 
            hidingObject.SetActive(false);
            hiddenChildren.Add(hidingObject);
            return true;
        }
    }


}
