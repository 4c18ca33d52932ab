/*
 * Turns a shaft about its local z axis, moves three bolts along their local z to match, and then
 * realigns the Stellstange under each bolt. The normalized angle in 0..1 maps linearly onto
 * minAngle..maxAngle. Each bolt's z position is interpolated piecewise from a table of angle and
 * position pairs. Update runs Rotate every frame, so SetAngle takes effect on the next frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class Stellachse : MonoBehaviour
{
    private float minAngle = -180;
    private float maxAngle = 150;

    private List<Stellstange> stellStangen;

    private float rotation;

    /// <summary>
    /// Each list holds pairs of rotation in degrees and local z position, sorted by rotation; all
    /// three share the same keys from -180 to 150.
    /// </summary>
    private List<KeyValuePair<float, float>> bolt1Pos;
    private List<KeyValuePair<float, float>> bolt2Pos;
    private List<KeyValuePair<float, float>> bolt3Pos;


    [SerializeField]
    private GameObject bolt1;

    [SerializeField]
    private GameObject bolt2;

    [SerializeField]
    private GameObject bolt3;

    /// <summary>
    /// Normalized shaft position: 0 is minAngle and 1 is maxAngle.
    /// </summary>
    [Range(0, 1)]
    [SerializeField]
    private float angle;

    // Start is called before the first frame update
    void Start()
    {
        bolt1Pos = new List<KeyValuePair<float, float>>();
        bolt2Pos = new List<KeyValuePair<float, float>>();
        bolt3Pos = new List<KeyValuePair<float, float>>();

        bolt1Pos.Add(new KeyValuePair<float, float>(-180, 0.1498f));
        bolt2Pos.Add(new KeyValuePair<float, float>(-180, -0.1144f));
        bolt3Pos.Add(new KeyValuePair<float, float>(-180, -0.145f));

        bolt1Pos.Add(new KeyValuePair<float, float>(-117.75f, 0.1395f));
        bolt2Pos.Add(new KeyValuePair<float, float>(-117.75f, -0.1144f));
        bolt3Pos.Add(new KeyValuePair<float, float>(-117.75f, -0.145f));

        bolt1Pos.Add(new KeyValuePair<float, float>(-61.5f, 0.1318f));
        bolt2Pos.Add(new KeyValuePair<float, float>(-61.5f, -0.1262f));
        bolt3Pos.Add(new KeyValuePair<float, float>(-61.5f, -0.145f));

        bolt1Pos.Add(new KeyValuePair<float, float>(-37.8f, 0.1318f));
        bolt2Pos.Add(new KeyValuePair<float, float>(-37.8f, -0.1294f));
        bolt3Pos.Add(new KeyValuePair<float, float>(-37.8f, -0.1493f));

        bolt1Pos.Add(new KeyValuePair<float, float>(0, 0.1318f));
        bolt2Pos.Add(new KeyValuePair<float, float>(0, -0.1294f));
        bolt3Pos.Add(new KeyValuePair<float, float>(0, -0.1566f));

        bolt1Pos.Add(new KeyValuePair<float, float>(43.6f, 0.1318f));
        bolt2Pos.Add(new KeyValuePair<float, float>(43.6f, -0.1294f));
        bolt3Pos.Add(new KeyValuePair<float, float>(43.6f, -0.1615f));

        bolt1Pos.Add(new KeyValuePair<float, float>(95, 0.1318f));
        bolt2Pos.Add(new KeyValuePair<float, float>(95, -0.1191f));
        bolt3Pos.Add(new KeyValuePair<float, float>(95, -0.1635f));

        bolt1Pos.Add(new KeyValuePair<float, float>(150, 0.13935f));
        bolt2Pos.Add(new KeyValuePair<float, float>(150, -0.1162f));
        bolt3Pos.Add(new KeyValuePair<float, float>(150, -0.1635f));


        stellStangen = new List<Stellstange>();
        stellStangen.Add(bolt1.transform.GetComponentInChildren<Stellstange>());
        stellStangen.Add(bolt2.transform.GetComponentInChildren<Stellstange>());
        stellStangen.Add(bolt3.transform.GetComponentInChildren<Stellstange>());

        // Starts at the value that maps to rotation 0: 180 / 330 ≈ 0.545.
        angle = Mathf.Abs(minAngle) / (maxAngle - minAngle);
    }

    // Update is called once per frame
    void Update()
    {
        Rotate();
    }

    void Rotate()
    {
        // Mathf.Lerp clamps the factor to 0..1, so rotation stays within -180..150 even if
        // SetAngle passes a value outside 0..1.
        rotation = Mathf.Lerp(minAngle, maxAngle, angle);

        transform.localRotation = Quaternion.Euler(0, 0, rotation);

        AdjustBolts();

        // The rods are aligned only after the rotation and the bolt positions are updated for this
        // frame.
        foreach (var stange in stellStangen)
        {
            stange.Align();
        }
    }

    public float GetAngle()
    {
        return angle;
    }

    public void SetAngle(float newAngle)
    {
        angle = newAngle;
    }

    private void AdjustBolts()
    {
        // Finds the table segment around rotation and interpolates within it: for bolt2 at -49.65,
        // between keys -61.5 and -37.8, factor 0.5 gives z = -0.1278. At an exact key two segments
        // match, and both give the same value.
        for (int i = 0; i < bolt1Pos.Count - 1; i++)
        {
            var first = bolt1Pos[i];
            var second = bolt1Pos[i + 1];
            if (rotation >= first.Key && rotation <= second.Key)
            {
                var lerpFactor = (rotation - first.Key) / (second.Key - first.Key);
                var newPos = Mathf.Lerp(first.Value, second.Value, lerpFactor);
                bolt1.transform.localPosition = new Vector3(bolt1.transform.localPosition.x, bolt1.transform.localPosition.y, newPos);
            }
        }

        for (int i = 0; i < bolt2Pos.Count - 1; i++)
        {
            var first = bolt2Pos[i];
            var second = bolt2Pos[i + 1];
            if (rotation >= first.Key && rotation <= second.Key)
            {
                var lerpFactor = (rotation - first.Key) / (second.Key - first.Key);
                var newPos = Mathf.Lerp(first.Value, second.Value, lerpFactor);
                bolt2.transform.localPosition = new Vector3(bolt2.transform.localPosition.x, bolt2.transform.localPosition.y, newPos);
            }
        }

        for (int i = 0; i < bolt3Pos.Count - 1; i++)
        {
            var first = bolt3Pos[i];
            var second = bolt3Pos[i + 1];
            if (rotation >= first.Key && rotation <= second.Key)
            {
                var lerpFactor = (rotation - first.Key) / (second.Key - first.Key);
                var newPos = Mathf.Lerp(first.Value, second.Value, lerpFactor);
                bolt3.transform.localPosition = new Vector3(bolt3.transform.localPosition.x, bolt3.transform.localPosition.y, newPos);
            }
        }
    }
}
