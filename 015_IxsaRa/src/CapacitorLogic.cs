/*
 * Simulates a parallel-plate capacitor. Each frame it measures the gap between two referenced
 * plate objects and takes the plate area from the positive plate's scale. From these it computes
 * capacitance, stored energy and charge, and writes the results into fields of
 * CapacitorMenu.instance. Voltage and relative permittivity are network properties: setters take
 * ownership first, their apply callbacks do nothing, and reads go through Get. The order in Update
 * matters, because distance and area feed capacity, and capacity feeds energy and charge. A
 * semitransparent cube drawn between the plates shows the dielectric.
 */
using System.Collections.Generic;
using UnityEngine;
using TelneMex;
using IxsaRa.Core;
using IxsaRa;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using IxsaRa.UI;

public class CapacitorLogic : NetworkObject
{
    public float plateDistance;
    public float plateArea;
    public Dictionary<string, float> permittivityDict;

    public float capacity;

    public float energy;

    public float charge;

    private GameObject platePositive;
    private GameObject plateNegative;
    private GameObject dielectricum;

    NetworkProperty<float> voltage;
    NetworkProperty<float> permittivityDielectricum;
    /// <summary>
    /// Vacuum permittivity ε0 in F/m, about 8.854e-12, multiplied by the relative permittivity in
    /// CalcCapacity.
    /// </summary>
    private static float permittivityVacum = 8.854188f * (float)System.Math.Pow(10, -12);

    // Singleton
    public static CapacitorLogic instance { get; private set; }

    protected override void Awake()
    {
        // The network properties are registered before base.Awake, which registers the object with them.
        AddProperty("voltage", voltage = new NetworkProperty<float>(ApplyVoltage));
        AddProperty("permittivityDielectricum", permittivityDielectricum = new NetworkProperty<float>(ApplyPermittivityDielectricum));
        base.Awake();

        // Keeps a single live instance: a second object removes only this component and returns
        // before referencing plates or building its cube.
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        else
        {
            instance = this;
        }
        // Until both plate callbacks have assigned their objects, the distance, dimension and
        // visualization methods return early on their null checks, and GetHeight/GetWidth return
        // 0, which makes area and capacity 0.
        Fixture.Reference("CapacitorPlatePositive1", fixture =>
        {
            platePositive = fixture.gameObject;

        });
        Fixture.Reference("CapacitorPlateNegative1", fixture =>
        {
            plateNegative = fixture.gameObject;
        });

        dielectricum = GameObject.CreatePrimitive(PrimitiveType.Cube);
        dielectricum.name = ("dielectricum");
        // Keeps default raycasts from hitting the cube.
        dielectricum.layer = LayerMask.NameToLayer("Ignore Raycast");

        Material material = dielectricum.GetComponent<MeshRenderer>().material;
        // These settings put the material into transparent premultiplied-alpha blending without
        // depth writes, drawn in render queue 3000, so the half-alpha green lets the plates show
        // through.
        material.SetFloat("_Mode", 3);
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHABLEND_ON");
        material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = 3000;

        material.color = new Color(0f, 1f, 0f, 0.5f); ;

        dielectricum.GetComponent<MeshRenderer>().material = material;

        // Stays hidden until UpdateDielectricumVisualization finds both plates.
        dielectricum.SetActive(false);


    }

    // Update is called once per frame
    void Update()
    {
        // Distance and area must be current before CalcCapacity, and capacity before CalcEnergy
        // and CalcCharge, or each value would lag one frame behind its inputs.
        CalcPlateDistance();
        CalcPlateArea();
        CalcCapacity();
        CalcEnergy();
        CalcCharge();
        UpdateDielectricumVisualization();

        Debug.Log(string.Format($"Distance: {plateDistance}m"));
        Debug.Log(string.Format($"Area: {plateArea}m^2"));
        Debug.Log(string.Format($"Voltage: {GetVoltage()}V"));
        Debug.Log(string.Format($"Capacity: {capacity}F"));
        Debug.Log(string.Format($"Energy: {energy}J"));
        Debug.Log(string.Format($"Electric Charge: {charge}C"));
    }

    private void CalcPlateDistance()
    {
        if (platePositive == null || plateNegative == null)
        {
            return;
        }

        Vector3 distance = platePositive.transform.localPosition - plateNegative.transform.localPosition;
        float floatDistance = distance.magnitude;
        // Rounds to three decimals, e.g. 0.12345 becomes 0.123, so tiny movements do not change
        // the value. The menu is written only when the rounded value differs.
        floatDistance = (float)System.Math.Round(floatDistance, 3);
        if(floatDistance != plateDistance)
        {
            this.plateDistance = floatDistance;
            CapacitorMenu.instance.abstand.SetValue(plateDistance);
        }
    }

    /// <summary>
    /// Plate scale is set to twice the given width and height, and GetWidth/GetHeight halve it
    /// back. For example, width 0.1 and height 0.05 give scale (1, 0.1, 0.2) and read back as 0.1
    /// and 0.05.
    /// </summary>
    public void SetPlateDimensions(float width, float height)
    {
        if (platePositive == null || plateNegative == null)
        {
            return;
        }

        platePositive.GetComponent<DragHandle>().TakeOwnership();
        platePositive.transform.localScale = new Vector3(1f, height * 2f, width * 2f);

        plateNegative.GetComponent<DragHandle>().TakeOwnership();
        plateNegative.transform.localScale = new Vector3(1f, height * 2f, width * 2f);
    }

    private float GetHeight()
    {
        if(platePositive == null)
        {
            return 0f;
        }
        // Only the positive plate is read; both plates get the same scale only through
        // SetPlateDimensions.
        return platePositive.transform.localScale.y * 0.5f;
    }

    private float GetWidth()
    {
        if (platePositive == null)
        {
            return 0f;
        }
        return platePositive.transform.localScale.z * 0.5f;
    }

    /// <summary>
    /// Stores the value only if it differs; the new voltage is picked up by the next Update through
    /// GetVoltage.
    /// </summary>
    public void SetVoltage(float value)
    {
        TakeOwnership();
        voltage.SetIfChanged(value);
    }

    public void ApplyVoltage(float value)
    {
       
    }

    public float GetVoltage()
    {
        return voltage.Get();
    }

    
    private void CalcPlateArea()
    {
        // For example, height 0.05 and width 0.1 give 0.005 m².
        plateArea = GetHeight() * GetWidth();
    }

    private void CalcCapacity()
    {
        float floatCapacity = 0;
        if (plateDistance != 0f) {
            // C = ε0·εr·A/d. With εr 1, A 0.005 and d 0.01, C is about 4.43e-12 F. A zero distance
            // leaves C at 0 instead of dividing by zero.
            floatCapacity = permittivityVacum * GetPermittivityDielectricum() * plateArea / plateDistance;
        }
        if(floatCapacity != capacity)
        {
            this.capacity = floatCapacity;
            CapacitorMenu.instance.kapazitat.SetValue(capacity);
        }
    }

    private void CalcEnergy()
    {
        // E = ½·C·U². With C 4.43e-12 F and U 100 V, E is about 2.2e-8 J.
        float floatEnergy = 0.5f * capacity * (float)System.Math.Pow(GetVoltage(), 2);
        if(floatEnergy != energy)
        {
            this.energy = floatEnergy;
            CapacitorMenu.instance.energie.SetValue(energy);
        }
    }

    private void CalcCharge()
    {
        // Q = C·U. Unlike the other values, it is written to the menu every frame, whether or not
        // it changed.
        this.charge = capacity * GetVoltage();
        CapacitorMenu.instance.ladung.SetValue(charge);
    }

    private void UpdateDielectricumVisualization()
    {
        if(platePositive == null || plateNegative == null)
        {
            return;
        }
        dielectricum.SetActive(true);
        // Centres the cube midway between the plates and sizes it as gap × height × width. Because
        // those are the halved values, the cube is half the plates' scale on y and z.
        dielectricum.transform.localPosition = Vector3.Lerp(platePositive.transform.localPosition, plateNegative.transform.localPosition, 0.5f);
        dielectricum.transform.localScale = new Vector3(plateDistance, GetHeight(), GetWidth());
    }

    public void SelectDielectricum(string key)
    {
        // Keys not in permittivityDict are ignored, leaving the permittivity and the label
        // unchanged.
        if (permittivityDict.ContainsKey(key))
        {
            float permittivity = permittivityDict[key];
            SetPermittivityDielectricum(permittivity);
            CapacitorMenu.instance.permittivitat.SetText(string.Format($"Permittivität (ε): {permittivity} f/m"));
        }
    }

    private void SetPermittivityDielectricum(float value)
    {
        TakeOwnership();
        permittivityDielectricum.SetIfChanged(value);
    }

    private void ApplyPermittivityDielectricum(float value)
    {

    }

    private float GetPermittivityDielectricum()
    {
        return permittivityDielectricum.Get();
    }

    /// <summary>
    /// Fills the lookup that SelectDielectricum reads; each value is used as the relative
    /// permittivity εr in CalcCapacity.
    /// </summary>
    public CapacitorLogic()
    {
        this.permittivityDict = new Dictionary<string, float>();
        this.permittivityDict.Add("Vakuum", 1.0f);
        this.permittivityDict.Add("Luft", 1.00059f);
        this.permittivityDict.Add("Papier", 2.0f);
        this.permittivityDict.Add("Glas", 6.0f);
        this.permittivityDict.Add("Feuchte Erde", 29.0f);
    }
}
