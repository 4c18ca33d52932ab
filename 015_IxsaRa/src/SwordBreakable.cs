/*
 * When something on layer 6 enters the trigger, this object is hidden and replaced by two copies
 * of prefab at half its scale.
 */
using UnityEngine;

public class SwordBreakable : MonoBehaviour
{
    public GameObject prefab;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }


    public void OnTriggerEnter(Collider collider)
    {
        if (collider.gameObject.layer == 6)      
        {
            this.gameObject.SetActive(false);
         
            // The ±0.5 offsets are along world x, not along this object's local axes.
            GameObject prefabToCreate = Instantiate(prefab, transform.position + new Vector3(0.5f, 0, 0), transform.rotation);
            prefabToCreate.transform.localScale = transform.localScale/2;
            // Activating the copies explicitly makes them visible even if the prefab is stored
            // inactive.
            prefabToCreate.gameObject.SetActive(true);

            GameObject prefabToCreate2 = Instantiate(prefab, transform.position + new Vector3(-0.5f, 0, 0), transform.rotation);
            prefabToCreate2.transform.localScale = transform.localScale / 2;
            prefabToCreate2.gameObject.SetActive(true);
        }

    }
}
