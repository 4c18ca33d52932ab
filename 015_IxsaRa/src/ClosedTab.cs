/*
 * Hides its game object as soon as the NetworkHierarchyObject raises its registered event.
 */
using UnityEngine;
using TelneMex;

public class ClosedTab : MonoBehaviour
{
    void Start()
    {
        GetComponent<NetworkHierarchyObject>().registered.AddListener(()=>CloseTab());
    }
    void CloseTab()
    {
        gameObject.SetActive(false);
    }
}
