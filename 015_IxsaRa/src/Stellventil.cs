using UnityEngine;

/// <summary>
/// Control valve: bolt offset from its start drives the tilting unit and moves the valve body with
/// the bolt.
/// </summary>
public class Stellventil : MonoBehaviour
{
    [SerializeField]
    private Kippeinheit kippeinheit;
    [SerializeField]
    private GameObject bolt;

    private GameObject ventil;

    Vector3 startPosBolt;
    Vector3 startPosVentil;

    public bool invert;

    private ValveVisualization visScript;

    [SerializeField]
    private float speed;

    // Start is called before the first frame update
    void Start()
    {
        visScript = GetComponent<ValveVisualization>();

        Transform[] allTransforms = GetComponentsInChildren<Transform>();
        foreach (Transform t in allTransforms)
        {
            if (t.name == "Ventil")
            {
                ventil = t.gameObject;
            }
        }
        startPosBolt = transform.InverseTransformPoint(bolt.transform.position);
        // Throws if no child named Ventil exists.
        startPosVentil = transform.InverseTransformPoint(ventil.transform.position);
    }

    // Update is called once per frame
    void Update()
    {
        UpdateKippeinheit();
    }

    private void UpdateKippeinheit()
    {
        var pos = transform.InverseTransformPoint(bolt.transform.position);

        float distance = startPosBolt.x - pos.x;

        // Speed is proportional to bolt offset.
        float speedVal = speed * distance;

        if (invert)
        {
            speedVal *= -1.0f;
        }

        if (visScript != null)
        {
            visScript.SetFlowSpeed(speedVal);
        }

        // Rotate multiplies by deltaTime, so the angle change scales with deltaTime.
        kippeinheit.Rotate(speedVal);

        // Keeps the valve at its original offset from the bolt.
        ventil.transform.position = transform.TransformPoint(pos + (startPosVentil - startPosBolt));
    }
}
