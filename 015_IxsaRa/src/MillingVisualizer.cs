/*
 * Draws a ring-shaped milling trace on a loaded model by feeding shader parameters derived from a
 * tool tip's position relative to a reference point. Start resolves the named fixtures, and when
 * the model finishes loading a reference point is attached to it and its material is replaced.
 * Each frame, a marker tip near the reference point sets a networked marked flag and the tip depth
 * drives an error flag. Once the flag is marked, the owning client publishes inner and outer radii
 * that every client applies to the material through the property callbacks.
 */
using TelneMex;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.GLoD;

public class MillingVisualizer : NetworkObject
{
    [SerializeField]
    private Material millingMaterial;

    [SerializeField]
    private float thickness;

    [SerializeField]
    private float markingDistance;

    [SerializeField]
    private string millingObjectFixtureName;

    [SerializeField]
    private string tipObjectFixtureName;

    [SerializeField]
    private string markerObjectFixtureName;
    
    [SerializeField]
    private string cameraObjectFixtureName;

    [SerializeField]
    private Vector3 millingTipPos;

    [SerializeField]
    private Vector3 referencePointPos;

    [SerializeField]
    private Vector3 markerTipPos;

    [SerializeField]
    private Vector3 cameraTipPos;

    private GameObject millingObject;
    private Transform markerTip;
    private Transform millingTip;
    private Transform cameraTip;
    private Transform referencePoint;

    private bool inErrorPos;

    [SerializeField]
    private float errorDepth;

    [SerializeField]
    private float errorRadius;

    private bool millingActive = true;

    [SerializeField]
    private float tipPreviewDistance = 0.003f;

    private Material mat;

    private NetworkProperty<float> innerRadius;
    private NetworkProperty<float> outerRadius;

    private Color normalColor;
    private Color markerColor;

    private NetworkProperty<bool> marked;

    
    /// <summary>
    /// Registers the networked properties with their apply callbacks before base.Awake. The
    /// listener takes the lock again whenever neither this client nor another holds it.
    /// </summary>
    protected override void Awake()
    {
        AddProperty("innerRadius", innerRadius = new NetworkProperty<float>(ApplyInnerRadius));
        AddProperty("outerradius", outerRadius = new NetworkProperty<float>(ApplyOuterRadius));

        AddProperty("marked", marked = new NetworkProperty<bool>(ApplyMarked));

        lockChange.AddListener(() =>
        {
            if(!IsLockedByMe() && !IsLockedByOther())
            {
                Lock();
            }
        });

        Lock();

        base.Awake();
    }

    protected override void Start()
    {
        // The material can only be set up after the model has loaded. SetMillingObject must run
        // first because InitMaterial reads the reference point it creates.
        Fixture.Reference(millingObjectFixtureName, fixture => {
            fixture.gameObject.GetComponent<GLoDObject>().onLoaded.AddListener(obj => {
                SetMillingObject(obj);
                InitMaterial();
            });
        });
        Fixture.Reference(tipObjectFixtureName, fixture => {
            SetMillingTip(fixture.gameObject);
        });
        Fixture.Reference(markerObjectFixtureName, fixture => {
            SetMarkerTip(fixture.gameObject);
        });
        Fixture.Reference(cameraObjectFixtureName, fixture =>
        {
            SetCameraTip(fixture.gameObject);
        });
        base.Start();
    }

    private void Update()
    {
        CheckMarkingByPen();
        CheckError();

        if (millingActive && marked.Get())
        {
            UpdateMillingRadius();
        }
    }

    public void SetMillingObject(GameObject go)
    {
        this.millingObject = go;

        // The reference point is a child of the model at referencePointPos in model space, so tip
        // positions measured against it follow the model as it moves.
        GameObject rP = new GameObject();
        rP.name = "MillingReferencePoint";
        rP.transform.SetParent(millingObject.transform, false);
        rP.transform.localPosition = referencePointPos;
        rP.AddComponent<Fixture>();
        this.referencePoint = rP.transform;

    }

    public void SetMillingTip(GameObject go)
    {
        GameObject tip = new GameObject();
        tip.name = "MillingTip";
        tip.transform.SetParent(go.transform, false);
        tip.transform.localPosition = millingTipPos;
        tip.AddComponent<Fixture>();
        this.millingTip = tip.transform;
    }

    public void SetCameraTip(GameObject go)
    {
        GameObject tip = new GameObject();
        tip.name = "CameraTip";
        tip.transform.SetParent(go.transform, false);
        tip.transform.localPosition = cameraTipPos;
        tip.AddComponent<Fixture>();
        this.cameraTip = tip.transform;
    }

    public void SetMarkerTip(GameObject go)
    {
        GameObject tip = new GameObject();
        tip.name = "MarkerTip";
        tip.transform.SetParent(go.transform, false);
        tip.transform.localPosition = markerTipPos;
        this.markerTip = tip.transform;
    }

    private void UpdateMillingRadius()
    {
        if(this.referencePoint == null || this.millingTip == null)
        {
            return;
        }
        // Tip position in the reference point's local frame: z is used as height above the milling
        // plane, and x and y as the offset within it.
        Vector3 millingTipPos = referencePoint.InverseTransformPoint(millingTip.position);
        // The shader receives the tip position with every axis negated and y and z swapped.
        this.mat.SetVector("_TipPosition", new Vector3(-millingTipPos.x, -millingTipPos.z, -millingTipPos.y));
        // Maps height to 0..1. With tipPreviewDistance 0.003, a tip at z 0.0015 gives 0.5, at or
        // below the plane gives 0, and at 0.003 or higher gives 1.
        float distTip = Mathf.Clamp(millingTipPos.z, 0, tipPreviewDistance) / tipPreviewDistance;

        this.mat.SetFloat("_TipStrength", distTip);
        // Every client updates the tip preview, but only the owner writes the networked radii, and
        // only while the tip is at or below the plane.
        if (!IsOwnedByMe())
        {
            return;
        }
        if (millingTipPos.z > 0)
        {
            return;
        }
        
        // The ring's middle is the tip's planar distance from the reference axis. For example, tip
        // (0.03, 0.04) with thickness 0.002 gives inner 0.049 and outer 0.051.
        Vector2 tip = new Vector2(millingTipPos.x, millingTipPos.y);
        float tipMagnitude = tip.magnitude;
        this.innerRadius.Set(tipMagnitude - thickness/2);
        this.outerRadius.Set(tipMagnitude + thickness/2);
    }

    private void ApplyInnerRadius(float newInner)
    {
        if(this.mat == null)
        {
            return;
        }
        this.mat.SetFloat("_InnerRadius", newInner);
    }

    private void ApplyOuterRadius(float newOuter)
    {
        if(this.mat == null)
        {
            return;
        }
        this.mat.SetFloat("_OuterRadius", newOuter);
    }

    /// <summary>
    /// Only the owner can set marked. It becomes true once the marker tip is within markingDistance
    /// of the reference point, and nothing in this class sets it back to false.
    /// </summary>
    private void CheckMarkingByPen()
    {
        if (!IsOwnedByMe())
        {
            return;
        }
        if (this.markerTip == null || this.referencePoint == null)
        {
            return;
        }
        float distance = Vector3.Distance(this.markerTip.position, this.referencePoint.position);
        if(distance <= this.markingDistance)
        {
            this.marked.Set(true);
        }
    }

    private void CheckError()
    {
        if(referencePoint == null || millingTip == null)
        {
            return;
        }

        // checkResult stays true only when the tip is at least errorDepth below the plane and
        // within errorRadius of the axis. For example, errorDepth 0.01 needs z at or below -0.01.
        bool checkResult = true;
        
        var pos = this.referencePoint.InverseTransformPoint(this.millingTip.position);
        if(pos.z > this.errorDepth * -1f)
        {
            checkResult = false;
        }
        Vector2 posPlain = new Vector2(pos.x, pos.y);
        if(posPlain.magnitude > this.errorRadius)
        {
            checkResult = false;
        }

        //only update when status is changing
        if(checkResult != this.inErrorPos)
        {
            this.inErrorPos = checkResult;

            if(this.mat == null)
            {
                return;
            }
            if (checkResult)
            {
                this.mat.SetFloat("_Error", 1);
            }
            else
            {
                this.mat.SetFloat("_Error", 0);
            }
        }      
    }

    /// <summary>
    /// Either state swaps the marker colour and clears the ring, so any change of marked restarts
    /// the trace on the owning client.
    /// </summary>
    public void ApplyMarked(bool newMarked)
    {
        if (this.mat == null)
        {
            return;
        }
        if (newMarked)
        {
            this.mat.SetColor("_MarkerColor", this.markerColor);
            ClearMilling();
        }
        else
        {
            this.mat.SetColor("_MarkerColor", this.normalColor);
            ClearMilling();
        }
    }

    private void InitMaterial()
    {
        if(millingObject == null)
        {
            return;
        }
        foreach( var currChild in millingObject.GetComponentsInChildren<Renderer>(true))
        {
            // Only the child renderer with exactly this object name gets the milling material. The
            // objectId from its previous material is carried over to the new one.
            if(currChild.gameObject.name == "EFT_IL600_0_mesh")
            {
                
                var objId = currChild.material.GetInt("objectId");
                
                currChild.material = millingMaterial;
                mat = currChild.material;
                mat.SetOverrideTag("RenderType", "Intersection");
                mat.SetInt("objectId", objId);

                this.markerColor = mat.GetColor("_MarkerColor");
                this.normalColor = mat.GetColor("_Color");

                // _CenterPosition is the reference point in the renderer's local space, which
                // needs SetMillingObject to have run already.
                var localRefPos = currChild.transform.InverseTransformPoint(referencePoint.position);
                this.mat.SetVector("_CenterPosition", localRefPos);

                // The new look is saved as the default when the model has a visualization manager.
                // ApplyMarked then pushes the current marked state now that mat exists.
                IObjectVisualizationManager objVis = millingObject.GetComponent<IObjectVisualizationManager>();
                if(objVis != null)
                {
                    objVis.SaveCurrentAppearanceAsDefault();
                }

                ApplyMarked(marked.Get());
            }
        }
    }

    /// <summary>
    /// Radii are zeroed on the owner only; other clients receive them through the network
    /// properties.
    /// </summary>
    public void ClearMilling()
    {
        if (!IsOwnedByMe())
        {
            return;
        }
        this.innerRadius.Set(0f);
        this.outerRadius.Set(0f);
    }

    /// <summary>
    /// Turning milling off only stops the tip preview and radius updates in Update; marking and
    /// error checks keep running.
    /// </summary>
    public void SetMillingActive(bool active)
    {
        this.millingActive = active;
    }
}
