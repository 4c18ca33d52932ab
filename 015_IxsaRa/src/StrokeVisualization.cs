/*
 * Stretches this fluid column each frame to the distance between a piston and a fixed bottom
 * marker, and colors it red or blue by stroke direction. Nothing happens until SetPiston is
 * called, which creates the marker. Start loads the three materials from Resources and finds a
 * HydroComponent in the parents. When that component reports a small angle or zero RPM, the
 * neutral material replaces the direction color.
 */
using UnityEngine;

public class StrokeVisualization : MonoBehaviour
{
    private GameObject piston;
    private GameObject bottomPos;

    private float oldStrokeDistance;

    private float startStrokeDistance;
    private float startScaleY;
    private bool invertStroke;

    private float posYOffset = 0.01f;

    private HydroComponent hydro;

    private float minAngle = 0.5f;

    private Material pistonFluidBlue;
    private Material pistonFluidRed;
    private Material pistonFluidNeutral;

    public bool debug;

    // Start is called before the first frame update
    void Start()
    {
        pistonFluidBlue = (Material)Resources.Load("Materials/PistonFluidBlue", typeof(Material));
        pistonFluidRed = (Material)Resources.Load("Materials/PistonFluidRed", typeof(Material));
        pistonFluidNeutral = (Material)Resources.Load("Materials/PistonFluidNeutral", typeof(Material));

        GetComponent<Renderer>().sharedMaterial = pistonFluidNeutral;

        hydro = transform.GetComponentInParent<HydroComponent>();
    }

    // Update is called once per frame
    void Update()
    {
        CalcStroke();
    }

    private void CalcStroke()
    {
        if(piston == null)
        {
            return;
        }

        // The distance is measured along this object's local up axis.
        float strokeDistance = transform.InverseTransformDirection(piston.transform.position - bottomPos.transform.position).y;

        // Changes under 0.0001 are ignored, and oldStrokeDistance only updates on real motion, so
        // a resting piston keeps its last direction color.
        if( Mathf.Abs(strokeDistance - oldStrokeDistance) > 0.0001f)
        {
            // A shrinking distance is a downstroke: red normally, blue when invertStroke is set.
            bool isDownstroke = (oldStrokeDistance > strokeDistance);

            if (isDownstroke)
            {
                GetComponent<Renderer>().sharedMaterial = invertStroke ? pistonFluidBlue : pistonFluidRed;
            }
            else
            {
                GetComponent<Renderer>().sharedMaterial = invertStroke ? pistonFluidRed : pistonFluidBlue;
            }

            oldStrokeDistance = strokeDistance;
        }

        //Scale the cylinder
        transform.localScale = new Vector3(
            transform.localScale.x,
            strokeDistance * 0.5f / transform.parent.transform.lossyScale.y,
            transform.localScale.z);

        // The scale above is half the distance divided by the parent's world y scale; e.g. 0.4
        // under a parent scale of 2 gives 0.1. This line then places the center at that scale plus
        // posYOffset, so it rises as the column grows.
        transform.localPosition = new Vector3(
            transform.localPosition.x,
            transform.localScale.y + posYOffset,
            transform.localPosition.z
            );

        if(hydro != null)
        {
            // This check comes after the direction color, so whenever |angle| < 0.5 or RPM is 0 it
            // forces neutral every frame.
            if(Mathf.Abs(hydro.GetAngle()) < minAngle || hydro.GetRPM() == 0)
            {
                GetComponent<Renderer>().sharedMaterial = pistonFluidNeutral;
            }
        }

        if(debug)
        {
            Debug.DrawRay(bottomPos.transform.position, transform.up * strokeDistance, Color.blue, Time.deltaTime);
            Debug.Log(strokeDistance);
        }
    }

    public void SetPiston(GameObject newPiston)
    {
        piston = newPiston;

        // Each call creates another marker, first at the scene root, then reparented as a sibling
        // of this object.
        bottomPos = new GameObject();
        bottomPos.transform.parent = transform.parent;
        // The marker is placed at the current local position minus the local y scale, freezing
        // where the lower end sits at call time.
        bottomPos.transform.localPosition = transform.localPosition - new Vector3(0, transform.localScale.y, 0);
    }

    public void SetInvertStroke(bool invert)
    {
        invertStroke = invert;
    }
}
