/*
 * Shoot spawns a copy of the bullet prefab here, which needs a Rigidbody, and pushes it along
 * transform.forward with a force of 500.
 */
using UnityEngine;



public class ShootingWeb : MonoBehaviour
{

    public GameObject bullet;
    private GameObject newBullet;
    

    public void Shoot()
    {
        newBullet = Instantiate(bullet, transform.position, transform.rotation);
        newBullet.GetComponent<Rigidbody>().AddForce(500 * transform.forward);

    }


    void Update()
    {

    }
}
