/*
 * The constructor builds everything in one pass, so a portal is complete as soon as it exists. The
 * texture is created first because the camera and every plane refer to it. The camera and the
 * planes are then parented under the root with the config's local poses. Because the camera and
 * the planes all hang under the root, destroying the root, as PortalLoader does when a name is
 * reused, removes them together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Portals
{
    /// <summary>
    /// One portal made from a <see cref="PortalConfig"/>: a root object named after the portal holding the
    /// portal camera (rendering into its own texture, seeing only the enabled layers, or everything when none
    /// are listed) and one display plane per plane config showing that texture.
    /// </summary>
    public class PortalObject
    {
        public PortalConfig config { get; }
        public GameObject root { get; }
        public RenderTexture texture { get; }
        public List<GameObject> planes { get; } = new List<GameObject>();

        readonly GameObject cameraGameObject;

        public PortalObject(PortalConfig config, Transform parent)
        {
            this.config = config;
            root = new GameObject(config.name);
            root.transform.SetParent(parent, false);

            // The 24 is the bit depth of the texture's depth buffer, so the portal camera can
            // depth-test what it draws.
            texture = new RenderTexture(config.renderTextureWidth, config.renderTextureHeight, 24);
            cameraGameObject = new GameObject(config.name + "Camera");
            cameraGameObject.transform.SetParent(root.transform, false);
            cameraGameObject.transform.localPosition = config.position;
            // The config holds Euler angles in degrees, the form Quaternion.Euler takes.
            cameraGameObject.transform.localRotation = Quaternion.Euler(config.rotation);
            cameraGameObject.transform.localScale = config.scale;
            Camera camera = cameraGameObject.AddComponent<Camera>();
            camera.fieldOfView = config.fov;
            camera.nearClipPlane = config.nearPlane;
            camera.targetTexture = texture;
            // An empty list keeps the camera's default culling mask. A non-empty list replaces the
            // mask even when no name resolves, which leaves 0. For example, {"Default", "Unknown"}
            // gives 1 << 0 = 1.
            if (config.enabledLayers.Count > 0)
            {
                int mask = 0;
                foreach (string layer in config.enabledLayers)
                {
                    // NameToLayer returns -1 for an unknown name, so the check below skips it.
                    int index = LayerMask.NameToLayer(layer);
                    if (index >= 0)
                    {
                        mask |= 1 << index;
                    }
                }
                camera.cullingMask = mask;
            }

            foreach (PortalConfig.PlaneConfig planeConfig in config.planes)
            {
                // CreatePrimitive also adds a renderer and collider. Reading Renderer.material
                // below gives each plane its own material instance, and all of them show the
                // shared texture.
                GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Plane);
                plane.name = planeConfig.name;
                plane.transform.SetParent(root.transform, false);
                plane.transform.localPosition = planeConfig.position;
                plane.transform.localRotation = Quaternion.Euler(planeConfig.rotation);
                plane.transform.localScale = planeConfig.scale;
                plane.GetComponent<Renderer>().material.mainTexture = texture;
                planes.Add(plane);
            }
        }

        public GameObject GetCameraGameObject() => cameraGameObject;
    }
}
