/*
 * Keeps one instance of a prefab waiting in this area on the peer holding the area's lock. Awake
 * requests the lock and spawns if it is granted. Whenever the lock becomes free, each peer that
 * sees the change asks for it again.
 */
using TelneMex;
using UnityEngine;

public class SpawnArea : NetworkObject
{
    public GameObject prefab;
    GameObject lastInstance;
    protected override void Awake()
    {
        base.Awake();
        lockChange.AddListener(() =>
        {
            if (IsLockedByMe() || IsLockedByOther()) return;
            Lock((locked) =>
            {
                if (locked) Spawn();
            });
        });

        Lock((locked) =>
        {
            if (locked) Spawn();
        });
    }

    void Spawn()
    {
        if (prefab == null)
        {
            Debug.LogError("No prefab assigned");
            return;
        }
        lastInstance = Instantiate(prefab);
        lastInstance.transform.position = gameObject.transform.position;
    }

    void Update()
    {
        if (lastInstance != null && IsLockedByMe())
        {
            // Only the instance's position is tested against the collider's world-space bounding
            // box. Once it leaves, the old object is kept and a new one is spawned.
            if (!IsInsideSpawnArea(lastInstance.transform.position))
            {
                lastInstance = null;
                Spawn();
            }
        }
    }


    bool IsInsideSpawnArea(Vector3 position)
    {
        var collider = GetComponent<Collider>();

        return collider.bounds.Contains(position);
    }
}
