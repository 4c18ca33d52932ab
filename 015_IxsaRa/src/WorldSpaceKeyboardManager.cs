/*
 * Singleton that lazily creates the world-space keyboard from a Resources prefab, parented to this
 * transform with its local pose kept, and caches it for later calls.
 */
using UnityEngine;

public class WorldSpaceKeyboardManager : MonoBehaviour
{
    public static WorldSpaceKeyboardManager instance { get; private set; }
    private WorldSpaceKeyboard worldSpaceKeyboard;

    void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }

        instance = this;
    }

    public WorldSpaceKeyboard GetWorldSpaceKeyboard()
    {
        // Unity's null check is also true once the cached keyboard has been destroyed, which
        // causes a new one to be created.
        if (this.worldSpaceKeyboard == null)
        {
            GameObject wsfk = GameObject.Instantiate(Resources.Load("Prefabs/WorldSpaceKeyboard", typeof(GameObject)), transform, false) as GameObject;
            this.worldSpaceKeyboard = wsfk.GetComponent<WorldSpaceKeyboard>();
        }
        return this.worldSpaceKeyboard;
    }
}
