/*
 * Tilts a rod about its forward axis so it lines up with an alignment bolt; Stellachse calls Align
 * each frame.
 */
using UnityEngine;

public class Stellstange : MonoBehaviour
{
    [SerializeField]
    private GameObject centerBolt;
    [SerializeField]
    private GameObject alignmentBolt;

    // Start is called before the first frame update
    void Start()
    {
        // GetComponentInParent checks this object first, so this returns its own GameObject.
        centerBolt = GetComponentInParent<Transform>().gameObject;
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void Align()
    {
        if (centerBolt == null || alignmentBolt == null) { return; }

        Vector3 target = transform.InverseTransformPoint(alignmentBolt.transform.position);
        float dist = new Vector2(transform.localPosition.x, transform.localPosition.z).magnitude;
        float angle = Mathf.Atan(target.y / dist) * Mathf.Rad2Deg;
        transform.RotateAround(transform.parent.position, transform.forward, -angle);
    }
}
