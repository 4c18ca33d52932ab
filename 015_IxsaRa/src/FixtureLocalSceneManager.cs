using UnityEngine;

public class FixtureLocalSceneManager : MonoBehaviour
{
    // Start is called before the first frame update
    void Awake()
    {
        AddFixtures(transform);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    void AddFixtures(Transform go)
    {
        if (go.GetComponent<MeshRenderer>())
        {
            go.gameObject.AddComponent<TelneMex.Fixture>().name = go.name;
        }

        // Enumerating a Transform yields its direct children, so the recursion walks the whole
        // hierarchy.
        foreach (Transform item in go.transform.GetComponentInChildren<Transform>())
        {
            AddFixtures(item);
        }
    }
}
