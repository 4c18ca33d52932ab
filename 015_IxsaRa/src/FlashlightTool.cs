/*
 * Tool that carries a networked light. Awake instantiates the NetworkLight prefab from Resources
 * under this object, Start pushes every stored setting to it, and each setter updates both the
 * public field and the light. Enable mirrors the tool's state onto the light. Range is multiplied
 * by this object's world x scale, and LateUpdate re-applies it whenever that scale changes.
 * Setters that forward to networkLight need Awake to have run first.
 */
using UnityEngine;
using IxsaRa.Core;
using System.Collections.Generic;


public class FlashlightTool : ToolBaseClass
{

    public UnityEngine.LightType lightType = UnityEngine.LightType.Spot;

    public Color color = Color.white;
    public UnityEngine.LightShadows shadowType = UnityEngine.LightShadows.Hard;
    public float shadowBias = 0.0f;
    public float shadowNearPlane = 0.05f;
    public float range = 10.0f;
    public float spotAngle = 45.0f;
    public float intensity = 1.0f;

    NetworkLight networkLight;
    bool lightingEnabledFlag = false;

    public override void Awake()
    {
        base.Awake();

        if (networkLight == null)
        {
            // Loaded by resource name at runtime; SetParent with worldPositionStays false keeps
            // the prefab's local pose relative to the tool.
            var lg = (GameObject)Instantiate(Resources.Load("NetworkLight", typeof(GameObject)));
            lg.transform.SetParent(this.transform, false);
            networkLight = lg.GetComponent<NetworkLight>();
        }

        // Both dragging flags inherited from ToolBaseClass are turned off for this tool.
        sceneObjectDraggingSupport = false;
        uiObjectDraggingSupport = false;

        iconPath = "Textures/Icons/flashlight";
    }


    /// <summary>
    /// World x scale at the last check, which CompensatePlatformScale compares against to detect
    /// scale changes.
    /// </summary>
    private float scaleLF;
    // Start is called before the first frame update
    void Start()
    {
        SetType(lightType);
        SetColor(color);
        SetRange(range);
        SetSpotAngle(spotAngle);
        SetIntensity(intensity);
        SetShadowType(shadowType);
        SetShadowBias(shadowBias);
        SetShadowNearPlane(shadowNearPlane);

        var cullingLayers = new List<string>();
        cullingLayers.Add("Avatars");
        // The layers of this list, only "Avatars", are left out of the light's culling mask.
        SetCullingMask(cullingLayers);

        // Seeded after SetRange has already used the current scale, so the first LateUpdate sees
        // no change.
        scaleLF = transform.lossyScale.x;
    }

    public override void LateUpdate()
    {
        CompensatePlatformScale();
        base.LateUpdate();
    }

    void CompensatePlatformScale()
    {
        // The 0.001 threshold ignores float noise. Example: with range 10, a world scale change
        // from 1 to 2 sets the light's range to 20.
        if (Mathf.Abs(transform.lossyScale.x - scaleLF) > 0.001)
        {
            networkLight.SetRange(range * transform.lossyScale.x);
        }
        scaleLF = transform.lossyScale.x;
    }

    public override void Enable(bool flag)
    {
        base.Enable(flag);

        lightingEnabledFlag = flag;
        if (networkLight != null)
        {
            networkLight.SetEnableFlag(lightingEnabledFlag);
        }
    }

    public void ToggleEnable()
    {
        // Flips the stored state and routes through Enable, so the base tool and the light change
        // together.
        lightingEnabledFlag = !lightingEnabledFlag;
        Enable(lightingEnabledFlag);
    }

    public void SetType(UnityEngine.LightType lightType)
    {
        this.lightType = lightType;
    }
    public void SetColor(Color color)
    {
        this.color = color;
        networkLight.SetColor(this.color);
    }

    public void SetRange(float range)
    {
        this.range = range;
        // Only the unscaled value is kept in the field. Example: range 5 at world scale 0.5 gives
        // the light a range of 2.5.
        networkLight.SetRange(this.range * transform.lossyScale.x);
    }

    public void SetSpotAngle(float spotAngle)
    {
        this.spotAngle = spotAngle;
        networkLight.SetAngle(this.spotAngle);
    }

    public void SetIntensity(float intensity)
    {
        this.intensity = intensity;
        networkLight.SetIntensity(this.intensity);
    }

    public void SetShadowType(UnityEngine.LightShadows shadowType)
    {
        this.shadowType = shadowType;
        networkLight.SetShadowType(this.shadowType);
    }
    public void SetShadowBias(float value)
    {
        shadowBias = value;
        networkLight.SetShadowBias(shadowBias);
    }
    public void SetShadowNearPlane(float value)
    {
        shadowNearPlane = value;
        networkLight.SetShadowNearPlane(shadowNearPlane);
    }

    public void SetCullingMask(List<string> cullingLayers)
    {
        networkLight.SetCullingLayers(cullingLayers);
    }

    /// <summary>
    /// A null argument leaves that part of the transform unchanged. Self writes the light's local
    /// pose, and World writes its world position and rotation.
    /// </summary>
    public void SetTransform(
        Vector3?    pos = null, 
        Quaternion? rot = null,
        Vector3?    scale = null, 
        Space       space = Space.Self)
    {
        if (space == Space.Self)
        {
            if (pos != null)   networkLight.transform.localPosition = pos.Value;
            if (rot != null)   networkLight.transform.localRotation = rot.Value;
            if (scale != null) networkLight.transform.localScale    = scale.Value;
        }
        else if (space == Space.World)
        {
            if (pos != null)   networkLight.transform.position = pos.Value;
            if (rot != null)   networkLight.transform.rotation = rot.Value;
            if (scale != null)
            {
                // scale transform to native world space
                if (networkLight.transform.parent == null)
                {
                    // With no parent, localScale already equals world scale.
                    networkLight.transform.localScale = scale.Value;
                }
                else
                {
                    // In world space with a parent, localScale is the requested scale divided by
                    // the parent's world scale.
                    var ps = networkLight.transform.parent.lossyScale;
                    // Example: a requested (1,2,4) under a parent lossyScale of (2,2,2) gives a
                    // localScale of (0.5,1,2).
                    networkLight.transform.localScale = new Vector3(scale.Value.x / ps.x, scale.Value.y / ps.y, scale.Value.z / ps.z);
                }
            }
        }
    }

}
