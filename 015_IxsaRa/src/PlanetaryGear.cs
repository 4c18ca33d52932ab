/*
 * Drives the sun, ring and planet gears of a planetary set from the carrier's RPM. Start finds the
 * Gear components, registers this set with the carrier and collects the planets. Rotate sets the
 * sun and ring speeds first and then the planet speeds, which depend on the new ring speed. In
 * ratio mode, ringToSunRatio splits the carrier speed between sun and ring; otherwise the sun
 * follows an externally set speed.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlanetaryGear : MonoBehaviour
{
    public GameObject sunObj;
    public GameObject carrierObj;
    public GameObject ringObj;

    [Range(-1f, 1f)]
    [SerializeField]
    private float ringToSunRatio = 0f; //1 = sonne auf rad; -1 = rad auf ring; 0 = carrier und ring gleiche drehzahl => planetengetriebe "gesperrt"

    private Gear sun;
    private Gear carrer;
    private Gear ring;

    private List<Gear> planets;

    private float sunSpeed;

    private bool useRatio = true;

    // Start is called before the first frame update
    void Start()
    {
        if (sunObj != null)
        {
            sun = sunObj.GetComponent<Gear>();
        }

        if (carrierObj != null)
        {
            carrer = carrierObj.GetComponent<Gear>();
            carrer.AddPlanetaryGearConnection(this);

            Gear[] gears = carrierObj.GetComponentsInChildren<Gear>();

            planets = new List<Gear>();
            // Starts at 1 because GetComponentsInChildren returns the carrier's own Gear first.
            for (int i = 1; i < gears.Length; i++)
            {
                planets.Add(gears[i]);
            }
        }

        if (ringObj != null)
        {
            ring = ringObj.GetComponent<Gear>();
        }

    }

    // Update is called once per frame
    void Update()
    {

    }

    //newRatio = [-1,1] 
    public void SetRatio(float ratio)
    {
        ringToSunRatio = Mathf.Clamp(ratio, -1f, 1f);
    }

    public void UseRatio(bool ratio)
    {
        useRatio = ratio;
    }

    public void SetSunSpeed(float speed)
    {
        sunSpeed = speed;
    }

    public void Rotate()
    {
        UpdateGears();
        UpdatePlanets();
    }

    private void UpdateGears()
    {
        float ringTeeth = ring.GetTeeth();
        float sunTeeth = sun.GetTeeth();

        float carrierRpm = carrer.GetRpm();

        if (useRatio != true)
        {
            // The ring runs at sun speed times ring over sun teeth plus carrier speed, and only
            // while driving velocity is not negative; otherwise it keeps its last RPM.
            float ratio = ringTeeth / sunTeeth;
            sun.SetRpm(sunSpeed);
            //kinda hacky setup to simulate that vario drive can not spin backwards
            if (VarioDriveController.instance.GetNormalizedDrivingVelocity() >= 0)
            {
                ring.SetRpm(sunSpeed * ratio + carrierRpm);
            }
        }
        else
        {
            if (ringToSunRatio < 0) //Ring(+) auf Rad(-) Drehzahlen unterschiedlich; Ring = carrier; carrier = Ring
            {
                float reverse = 1 - Mathf.Abs(ringToSunRatio);

                // Solves carrier = (R·ring + S·sun)/(R + S) with ring = sun·reverse: R 60, S 20,
                // carrier 10 and ratio -0.5 give reverse 0.5, sun 16 and ring 8. At -1 the ring
                // stops.
                float toGetRPM = (ringTeeth + sunTeeth) * carrierRpm / (ringTeeth * reverse + sunTeeth);

                sun.SetRpm(toGetRPM);
                ring.SetRpm(toGetRPM * reverse);
            }
            else if (ringToSunRatio > 0) //Rad(+) auf Ring(-) Drehzahlen unterschiedlich; Ring = carrier
            {
                float reverse = 1 - Mathf.Abs(ringToSunRatio);

                // Mirrors the case above, with the sun scaled instead of the ring.
                float toGetRPM = (ringTeeth + sunTeeth) * carrierRpm / (ringTeeth + reverse * sunTeeth);

                ring.SetRpm(toGetRPM);
                sun.SetRpm(toGetRPM * reverse);
            }
            else
            {
                // Ratio 0 runs sun, ring and carrier at one speed.
                ring.SetRpm(carrierRpm);
                sun.SetRpm(carrierRpm);
            }
        }
        ring.RotateGear();
        sun.RotateGear();
    }

    private void UpdatePlanets()
    {
        float sunVelocity = sun.GetRpm() * sun.GetRadius();
        float ringVelocity = ring.GetRpm() * ring.GetRadius();
        float carrierVelocity = carrer.GetRpm() * carrer.GetRadius();

        float planetVelocity = planets[0].GetRadius();

        foreach (var planet in planets)
        {
            // Planet speed is the ring's speed relative to the carrier, scaled by planet over ring
            // teeth and negated.
            float planetRpm = -planet.GetTeeth() * (ring.GetRpm() - carrer.GetRpm()) / ring.GetTeeth();
            planet.SetRpm(planetRpm);
            planet.RotateGear();
        }
    }
}
