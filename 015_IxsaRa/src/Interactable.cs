using UnityEngine;



/// <summary>
/// Mouse drag for desktop use: while held the object follows the cursor at a fixed depth with
/// physics motion stopped.
/// </summary>
public class Interactable: MonoBehaviour
{
    private float throughForce;
    public GameObject tempParent;
    public bool isHolding;
    private Rigidbody rig;
    public Vector3 pos;
    private float z;
    public Camera cam;


    // Start is called before the first frame update
    void Start()
    {
        rig = GetComponent<Rigidbody>();
        cam = Camera.main;
    }

    // Update is called once per frame
    void Update()
    {
        if (isHolding)
        {
           
            rig.linearVelocity = Vector3.zero;
            rig.angularVelocity = Vector3.zero;

           
            // mousePosition.z is 0 (the camera itself): the depth is the held z's distance in front of the camera
            Vector3 vt = cam.ScreenToWorldPoint(Input.mousePosition + Vector3.forward * (z - cam.transform.position.z));
            // The z captured on mouse down is kept, so the object moves only in x and y while
            // dragged.
            transform.position = new Vector3(vt.x, vt.y, z);
        }
        else
        {
          
            pos = transform.position;
            rig.useGravity = true;
            // Reassigning the same position every frame when not held has no visible effect on the
            // object.
            rig.transform.position = pos;
        }

    }

    void OnMouseDown()
    {
        isHolding = true;
        rig.useGravity = false;
        rig.detectCollisions = true;
        z = transform.position.z; 
      
    }

    void OnMouseUp()
    {
        isHolding = false;
    }
}
