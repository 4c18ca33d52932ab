/*
 * Models one gear that spins at its rpm each time RotateGear is called and passes the motion on.
 * Start builds a child marker at centerPointPrefabCreatingPosition, derives the world center and
 * the radius from the marker and radius points, and zeroes rpm. RotateGear turns the gear about
 * that center, or about local z when the offset is zero. It then calls each registered
 * GearConnection and AxisConnection, the planetary gear and the child Kolben, so one call spreads
 * through the connected train. SetRpm also forwards the rpm to a linked hydro component.
 */
using System.Collections.Generic;
using UnityEngine;

public class Gear : MonoBehaviour
{
    [SerializeField]
    private float rpm;
    private float radius;
    [SerializeField]
    private Vector3 axisDir;
    public Vector3 centerPoint;
    public Vector3 centerPointPrefabCreatingPosition;

    private Vector3 radiusPoint;

    [SerializeField]
    public Renderer meshToCenter;

    [SerializeField]
    private int teeth;

    [SerializeField]
    private GameObject radiusPointGameObject;
    /// <summary>
    /// Both lists are filled by AddGearConnection and AddAxisConnection, which can run before Start
    /// (AxisConnection calls it from its Awake), so every path creates the list lazily.
    /// </summary>
    private List<GearConnection> connectedGears;
    private List<AxisConnection> connectedAxis;
    public HydroComponent connectedHydroComponent;
    private PlanetaryGear connectedPlanetaryGear;

    private Kolben[] kolben;
    private Vector3 initialPosition;

    private GameObject centerPointGO;

    
    void Awake()
    {
    }

    // Use this for initialization
    void Start()
    {
        // Marker child whose world position is the rotation center; Update resets its local offset
        // to the configured value each frame.
        centerPointGO = new GameObject();
        centerPointGO.transform.rotation = transform.rotation;
        centerPointGO.transform.SetParent(transform, false);
        centerPointGO.transform.localPosition = centerPointPrefabCreatingPosition;

        if (connectedGears == null)
        {
            connectedGears = new List<GearConnection>();
        }

        if (connectedAxis == null)
        {
            connectedAxis = new List<AxisConnection>();
        }

        if (radiusPointGameObject != null)
        {
            radiusPoint = radiusPointGameObject.transform.position;
        }

        CalcCenter();

        // rpm is serialized but reset here, so a gear rests until SetRpm is called.
        rpm = 0;

        CalcRadius();

        kolben = GetComponentsInChildren<Kolben>();
    }

    // Update is called once per frame
    void Update()
    {
        centerPointGO.transform.localPosition = centerPointPrefabCreatingPosition;
    }

    public void AddGearConnection(GearConnection newGear)
    {
        if (connectedGears == null)
        {
            connectedGears = new List<GearConnection>();
        }

        connectedGears.Add(newGear);
    }
    public void AddAxisConnection(AxisConnection newAxis)
    {
        if (connectedAxis == null)
        {
            connectedAxis = new List<AxisConnection>();
        }

        connectedAxis.Add(newAxis);
    }

    public void AddPlanetaryGearConnection(PlanetaryGear newPlanetary)
    {
        connectedPlanetaryGear = newPlanetary;
    }

    private bool CalcCenter()
    {
        // A zero offset means no separate center: centerPoint becomes the origin and RotateGear
        // falls back to spinning in place.
        if (centerPointPrefabCreatingPosition == Vector3.zero)
        {
            centerPoint = new Vector3(0, 0, 0);
            return false;
        }

        centerPoint = centerPointGO.transform.position;
        return true;
    }

    private void CalcRadius()
    {
        // Distance is measured in the plane perpendicular to the axis. Only an exact ±1 component
        // matches, so any other axisDir leaves radius at its default of 0.
        if (Mathf.Abs(axisDir.x) == 1)
        {
            Vector2 centerCoordinates = new Vector2(centerPoint.y, centerPoint.z);
            Vector2 radiusCoordinates = new Vector2(radiusPoint.y, radiusPoint.z);
            radius = (Vector2.Distance(centerCoordinates, radiusCoordinates));
        }
        else if (Mathf.Abs(axisDir.y) == 1)
        {
            Vector2 centerCoordinates = new Vector2(centerPoint.x, centerPoint.z);
            Vector2 radiusCoordinates = new Vector2(radiusPoint.x, radiusPoint.z);
            radius = (Vector2.Distance(centerCoordinates, radiusCoordinates));
        }
        else if (Mathf.Abs(axisDir.z) == 1)
        {
            Vector2 centerCoordinates = new Vector2(centerPoint.y, centerPoint.x);
            Vector2 radiusCoordinates = new Vector2(radiusPoint.y, radiusPoint.x);
            radius = (Vector2.Distance(centerCoordinates, radiusCoordinates));
        }
    }

    public void RotateGear()
    {
        // Degrees this frame = rpm / 60 revolutions per second * deltaTime * 360; e.g. 30 rpm at
        // 0.02 s gives 3.6 degrees.
        if (CalcCenter())
            transform.RotateAround(centerPoint, transform.forward * axisDir.z +
                transform.right * axisDir.x + transform.up * axisDir.y, (rpm / 60) * Time.deltaTime * 360);

        else
            transform.Rotate(new Vector3(0, 0, (rpm / 60) * Time.deltaTime * 360));

        foreach (GearConnection connectedGear in connectedGears)
        {
            connectedGear.UpdateGears();
        }

        foreach (AxisConnection connectedAxies in connectedAxis)
        {
            connectedAxies.UpdateGears();
        }

        if (connectedPlanetaryGear != null)
        {
            connectedPlanetaryGear.Rotate();
        }

        foreach (Kolben kolbenChild in kolben)
        {
            kolbenChild.Align();
        }
    }

    /// <summary>
    /// Returns the tooth count when one is set, otherwise falls back to the radius as the gear's
    /// size.
    /// </summary>
    public float GetTeeth()
    {
        if (teeth > 0)
        {
            return teeth;
        }
        else
        {
            return radius;
        }
    }

    public float GetRadius()
    {
        return radius;
    }

    public void SetRpm(float newRpm)
    {
        rpm = newRpm;

        if (connectedHydroComponent != null)
        {
            connectedHydroComponent.SetRPM(rpm);
        }
    }

    public float GetRpm()
    {
        return rpm;
    }
}
