/*
 * Waits for SceneManager to report that scene initialization is done, then sets up local scene
 * pieces through Fixture.Reference callbacks. It parents a nozzle tip under the nozzle and builds
 * a portal camera, then attaches that camera to a fixture. Once the camera-tip fixture resolves,
 * it adds a blue spot light there and registers material tweaks that run when two GLoD models
 * finish loading. Several steps are nested, so the inner work happens only after the outer fixture
 * has been delivered.
 */
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.Utility;
using TelneMex;
using IxsaRa.Portals;
using IxsaRa.GLoD;
public class IL600LocalComponentInitializer : MonoBehaviour
{
    private void Awake()
    {
        // All setup is deferred until sceneInitDoneEvent is raised.
        SceneManager.instance.sceneInitDoneEvent.AddListener(OnSceneInitDoneEvent);
    }

    private void OnSceneInitDoneEvent()
    {
        InitPortalCam();
        InitLubricantNozzle();
    }

    private void InitLubricantNozzle()
    {
        // The tip is handled inside the nozzle callback, so it is moved only once both fixtures
        // have been delivered. SetParent with false keeps the local values, so the position and
        // angles below are relative to the nozzle.
        Fixture.Reference("KSS_Duese", (nozzle) =>
        {
            Fixture.Reference("LubricantNozzleTip", (tip) =>
            {
                tip.transform.SetParent(nozzle.transform, false);

                tip.transform.localPosition = new Vector3(0.397340f, 0.851300f, -0.629500f);

                tip.transform.localEulerAngles = new Vector3(0f, 180f, 0f);
            });
        });
    }

    private void InitPortalCam()
    {

        // load portal object
        PortalConfig portalConfig = new PortalConfig();
        // This name is the key that the Camera_separated callback passes to GetPortalObject, so
        // the two strings must match.
        portalConfig.name = "SmallCamera";
        portalConfig.position = new Vector3(-0.0307f, 0.049f, -0.088f);
        portalConfig.rotation = new Vector3(0, 180f, 0);
        portalConfig.scale = Vector3.one;
        portalConfig.fov = 8;
        portalConfig.nearPlane = 0.01f;
        // Only the "Portal" layer is added to the portal's enabled layers.
        portalConfig.enabledLayers.Add("Portal");


        PortalConfig.PlaneConfig planeConfig = new PortalConfig.PlaneConfig();
        planeConfig.name = "Display0";
        planeConfig.position = new Vector3(-1.002f, 1.4196f, -0.716f);
        planeConfig.rotation = new Vector3(105.077f, 0, 0);
        planeConfig.scale = new Vector3(0.051f, 1, 0.029f);

        // One plane is attached to the portal before the portal object is created.
        portalConfig.planes.Add(planeConfig);

        // The portal must exist before the Camera_separated callback asks for it. The null check
        // there covers a lookup that finds nothing.
        PortalLoaderManager.instance.loader.CreatePortalObject(portalConfig);

        // attach portal camera and portals to kamera setup module
        Fixture.Reference("Camera_separated", (fixture) =>
        {
            PortalObject portalObj = PortalLoaderManager.instance.loader.GetPortalObject("SmallCamera");
            if (portalObj != null)
            {
                // With worldPositionStays false, the camera keeps its local pose relative to the
                // Camera_separated fixture.
                portalObj.GetCameraGameObject().transform.SetParent(fixture.transform, false);

                // StereoTargetEyeMask.None makes this camera render as a normal camera instead of
                // to either XR eye.
                portalObj.GetCameraGameObject().GetComponent<Camera>().stereoTargetEye = StereoTargetEyeMask.None;

                portalObj.GetCameraGameObject().GetComponent<Camera>().fieldOfView = 8;
            }
        });


        Fixture.Reference("CameraTip", (fixture) =>
        {
            // The 90° X rotation turns the light's forward axis, which is what a spot light points
            // along, to the parent's negative Y. Parenting with false keeps that local rotation
            // relative to CameraTip.
            GameObject obj = new GameObject("BlueFocusLight")
            {
                transform =
                {
                    localRotation = Quaternion.Euler(90f, 0f, 0f)
                }
            };

            obj.transform.SetParent(fixture.transform, false);
            
            obj.AddComponent<Fixture>();

            obj.AddComponent<Light>();
            Light focusLight = obj.GetComponent<Light>();
            focusLight.type = LightType.Spot;
            focusLight.color = Color.blue;
            focusLight.range = 0.25f;
            focusLight.spotAngle = 7f;
            focusLight.intensity = 100;
            focusLight.shadows = LightShadows.None;
            
            // These listeners are registered only after CameraTip resolves. The tweak waits for
            // the GLoDObject's onLoaded event and uses the fixture's own GameObject, not the event
            // argument.
            Fixture.Reference("Werkzeugspannturm_TT-1", (fixture) => 
            {
                fixture.gameObject.GetComponent<GLoDObject>().onLoaded.AddListener((glbOBJ) => { SetMetallic(fixture.gameObject, "Adapter  AAA 6664_4_mesh", 0.4f, 0.5f); });
            });
            Fixture.Reference("Kaertchen", (fixture) => 
            {
                fixture.gameObject.GetComponent<GLoDObject>().onLoaded.AddListener((glbOBJ) => { SetMetallic(fixture.gameObject, "Kärtchen_0_mesh", 0.8f, 0.5f); });
            });
        });
    }

    /// <summary>
    /// Does nothing if the root is null or the named mesh is not found. FindRecursive is called
    /// with the exact mesh name given by the caller.
    /// </summary>
    private static void SetMetallic(GameObject glbOBJ, string meshName, float metallic, float roughness)
    {
        if (glbOBJ == null)
        {
            return;
        }
        GameObject meshObj = Utility.FindRecursive(glbOBJ, meshName);
        if (meshObj != null)
        {
            // Renderer.material gives this renderer its own material instance, so other renderers
            // that share the original material are unchanged.
            meshObj.GetComponent<MeshRenderer>().material.SetFloat("_Metallic", metallic);
            meshObj.GetComponent<MeshRenderer>().material.SetFloat("_Roughness", roughness);
        }
    }
}
