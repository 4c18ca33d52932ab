/*
 * Tilts this unit about its local y axis by a rate-driven angle, keeps both pistons aligned to
 * anchors on the cylinder, and hands the angle to a HydroComponent. Start creates one anchor per
 * piston and records the starting y rotation. Rotate integrates the speed, clamps it to
 * minRot..maxRot, applies it and realigns the pistons.
 */
using UnityEngine;

public class Kippeinheit : MonoBehaviour
{
    [SerializeField]
    private GameObject pistonL;
    [SerializeField]
    private GameObject pistonR;
    [SerializeField]
    private GameObject cylinder;
    [SerializeField]
    private HydroComponent hydro;

    private GameObject pistonAnkerL;
    private GameObject pistonAnkerR;
    [SerializeField]
    private bool flipPistons;

    private float startRotation;
    private float rotation;

    [SerializeField]
    private float minRot;
    [SerializeField]
    private float maxRot;

    // Start is called before the first frame update
    void Start()
    {
        pistonAnkerL = CreateAnkerFromPiston(pistonL);
        pistonAnkerR = CreateAnkerFromPiston(pistonR);

        startRotation = transform.localRotation.eulerAngles.y;
        // Replaces the serialized hydro with the first one found in children; this is null if none
        // exists, which Rotate tolerates.
        hydro = GetComponentInChildren<HydroComponent>();
    }

    // Update is called once per frame
    void Update()
    {
    }

    private GameObject CreateAnkerFromPiston(GameObject piston)
    {
        var anker = new GameObject("Anker" + piston.transform.name);
        // Index 1 is the first transform below the piston, because index 0 is the piston itself.
        anker.transform.position = piston.GetComponentsInChildren<Transform>()[1].position;
        anker.transform.rotation = cylinder.transform.rotation;
        anker.transform.parent = cylinder.transform;

        return anker;
    }

    public void Rotate(float speed)
    {
        // Speed is in degrees per second: 20 in a 0.05 s frame adds 1 degree.
        rotation += speed * Time.deltaTime;
        rotation = Mathf.Clamp(rotation, minRot, maxRot);

        transform.localRotation = Quaternion.Euler(0, startRotation + rotation, 0);
        AllignPistons();

        if (hydro != null)
        {
            hydro.SetAngle(rotation);
        }
    }

    public float GetRotation()
    {
        return rotation;
    }

    private void AllignPistons()
    {
        Vector3 tubeAnkerPoint = pistonAnkerL.transform.InverseTransformPoint(pistonL.GetComponentsInChildren<Transform>()[1].transform.position);
        Vector3 end = pistonAnkerL.transform.InverseTransformPoint(pistonL.transform.position);
        Vector3 diff = end - tubeAnkerPoint;
        var distance = new Vector2(diff.x, diff.z).magnitude;
        var adja = -end.z;
        // Acos of -end.z over the xz distance between the two piston points; the result is NaN if
        // that ratio leaves -1..1.
        float angle = Mathf.Rad2Deg * Mathf.Acos(adja / distance);
        if (flipPistons)
        {
            angle += 180;
        }
        pistonL.transform.localRotation = Quaternion.Euler(0, angle - startRotation - transform.localRotation.eulerAngles.y + 90, 90);

        tubeAnkerPoint = pistonAnkerR.transform.InverseTransformPoint(pistonR.GetComponentsInChildren<Transform>()[1].transform.position);
        end = pistonAnkerR.transform.InverseTransformPoint(pistonR.transform.position);
        diff = end - tubeAnkerPoint;
        distance = new Vector2(diff.x, diff.z).magnitude;
        adja = -end.z;
        angle = Mathf.Rad2Deg * Mathf.Acos(adja / distance);
        if (flipPistons)
        {
            angle += 180;
        }

        pistonR.transform.localRotation = Quaternion.Euler(0, angle - startRotation - transform.localRotation.eulerAngles.y + 90, 90);

    }

    public GameObject GetPiston(int id)
    {
        if(id == 0)
        {
            return pistonL;
        }
        else if(id == 1)
        {
            return pistonR;
        }
        // Any id other than 0 or 1 returns null.
        return null;
    }
}
