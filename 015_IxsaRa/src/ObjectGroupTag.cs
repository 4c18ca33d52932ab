/*
 * Stores one string tag on a GameObject through a getter and setter.
 */
using UnityEngine;

public class ObjectGroupTag : MonoBehaviour
{
    private string objectTag;

    public string GetTag()
    {
        return this.objectTag;
    }

    public void SetTag(string newTag)
    {
        this.objectTag = newTag;
    }
}
