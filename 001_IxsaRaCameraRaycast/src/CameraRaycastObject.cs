using IxsaRa.CameraRaycast;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Networking;
using System.Threading.Tasks;


namespace IxsaRa.CameraRaycast
{
    public class CameraRaycastObject : MonoBehaviour
    {

        private static List<CameraRaycastObject> m_cameras = new List<CameraRaycastObject>();

        public struct CrcHitInfo
        {
            public Vector3 point;
            public Vector3 normal;
            public float distance;
            public GameObject gameObject;
        }

        private Camera m_Camera;
        private RenderTexture m_rt;
        private Shader m_shader;
        private int m_textureWidth;
        private int m_textureHeight;
        private bool m_cameraAlwaysEnabled;
        private GameObject m_obj;
        private int m_normalSamples;
        private bool m_useIds;
        private CameraRaycastLoader m_loader;

        private int m_normalSamplesPerRow;

        private Color[] pixels;
        private Texture2D ReadbackTexture;

        private bool hit;
        private CrcHitInfo hitInfo;
        public bool reading;

        void OnDestroy()
        {
            ReadbackTexture = null;
        }

        public void Initialize(int textureWidth, int textureHeight, float fieldOfView = 0.01f, Transform transform = null,
            float nearClipPlane = 0.01f, float farClipPlane = 100, bool cameraAlwaysEnabled = false, bool useIds = false,
            bool pvsConstructionMode = false) {

            if (pvsConstructionMode)
                m_shader = Shader.Find("PVS Render Depth");
            else
                m_shader = Shader.Find("Render Depth");
            m_obj = new GameObject("RayCastCamera");
            if (transform != null)
                m_obj.transform.parent = transform;

            m_textureWidth = Mathf.ClosestPowerOfTwo(textureWidth);
            m_textureHeight = Mathf.ClosestPowerOfTwo(textureHeight);
            if (m_textureWidth < 4)
                m_textureWidth = 4;
            if (m_textureHeight < 4)
                m_textureHeight = 4;
            m_rt = new RenderTexture(m_textureWidth, m_textureHeight, 24);
            m_rt.format = RenderTextureFormat.ARGB32;
#if UNITY_2017_3_OR_NEWER
            // Use an 8-bit unsigned normalized format when the project works in linear color space
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) {
                m_rt.graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
            }
#endif

            m_Camera = m_obj.gameObject.AddComponent<Camera>();
            m_Camera.targetTexture = m_rt;
            m_Camera.depthTextureMode |= DepthTextureMode.Depth;
            m_Camera.depth = -2.0f;
            m_Camera.allowHDR = false;
            m_Camera.allowMSAA = false;
            m_Camera.clearFlags = CameraClearFlags.SolidColor;
            m_Camera.backgroundColor = Color.black;
            m_Camera.fieldOfView = fieldOfView;
            m_Camera.nearClipPlane = nearClipPlane;
            m_Camera.farClipPlane = farClipPlane;
            m_Camera.enabled = cameraAlwaysEnabled;
            m_cameraAlwaysEnabled = cameraAlwaysEnabled;
            m_normalSamples = 1;
            m_useIds = useIds;

            // Initialize underlying texture for readback (same size as render textures) therefore to read back the depth
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) {
                var flags = UnityEngine.Experimental.Rendering.TextureCreationFlags.None;
                ReadbackTexture = new Texture2D(m_rt.width, m_rt.height, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, 1, flags);
            } else {
                ReadbackTexture = new Texture2D(m_rt.width, m_rt.height, TextureFormat.RGBA32, false);
            }
        }

        public bool Raycast(Ray ray, ref CrcHitInfo hitInfo) {
            return RaycastBase(ray, out hitInfo);
        }

        public bool Raycast(Ray ray, ref CrcHitInfo hitInfo, float maxDistance) {
            m_Camera.farClipPlane = maxDistance;
            return RaycastBase(ray, out hitInfo);
        }

        private bool FillHitInfo(Color[] pixels, out CrcHitInfo hitInfo, Ray ray) {
            hitInfo = new CrcHitInfo();
            bool valueOk = false;
            int startingIndex = m_rt.width * m_rt.height / 2 + m_rt.width / 2;
            int rowIndex = startingIndex / m_rt.width;
            int restIndex = startingIndex - rowIndex * m_rt.width;
            if (restIndex % 3 == 1)
                startingIndex -= 1;
            if (restIndex % 3 == 2)
                startingIndex += 1;

            float dist = Vector4.Dot(new Vector4(1f, 1.0f / 255.0f, 1.0f / (255.0f * 255.0f), 1.0f / (255.0f * 255.0f * 255.0f)), pixels[startingIndex]);

            if (dist > 0)
                {
                hitInfo.distance = dist * m_Camera.farClipPlane;

                if (hitInfo.distance < m_Camera.nearClipPlane) {
                    hitInfo.distance = 0;
                    valueOk = false;
                } else {
                    valueOk = true;
                }

                if (valueOk) {
                    hitInfo.point = ray.origin + (ray.direction * hitInfo.distance);
                    Vector3 normal = new Vector3(0, 0, 0);
                    startingIndex = GetNormalStartingIndex();

                    for (int i = 0; i < m_normalSamples; i++)
                    {
                        Color pixel = pixels[startingIndex];
                        float x = (pixel.r * 2.0f) - 1.0f;
                        float y = (pixel.g * 2.0f) - 1.0f;
                        float z = (pixel.b * 2.0f) - 1.0f;
                        normal += new Vector3(x, y, z);
                        startingIndex += 3;
                        rowIndex = startingIndex / m_rt.width;
                        int remainderIndex = startingIndex - rowIndex * m_rt.width;

                        if (remainderIndex % 3 == 0)
                            startingIndex += 1;
                        if (remainderIndex % 3 == 2)
                            startingIndex -= 1;
                    }
                    normal = Vector3.Normalize(normal);
                    hitInfo.normal = normal;
                    if (m_useIds) {
                        startingIndex = m_rt.width * m_rt.height / 2 + 2;
                        Color pixel = pixels[startingIndex] * 255;
                        if (pixel.g > 0)
                            pixel.r = pixel.r + 1;
                        if (pixel.b > 0)
                            pixel.g += 1;
                        int gameObjectId = 0;
                        if (pixel.r > 0 && pixel.g == 0)
                            gameObjectId = (int)pixel.r;
                        else if (pixel.r > 0 && pixel.g > 0 && pixel.b == 0)
                            gameObjectId = (int)pixel.r * (int)pixel.g;
                        else
                            gameObjectId = (int)pixel.r * (int)pixel.g + (256 * (int)pixel.b);
                        gameObjectId += (int)pixel.a;
                        hitInfo.gameObject = LookupTable.Instance.GetGameObject(gameObjectId);
                    }
                }
            }

            return valueOk;
        }

        public async Task RaycastAsync(Ray ray, float maxDistance = 0) {


            if (maxDistance > 0) {
                m_Camera.farClipPlane = maxDistance;
            }

            reading = true;
            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = true;
            }
            hitInfo = new CrcHitInfo();

            if (!m_loader.IsLicensed()) {
                Debug.LogError("ERROR::: Valid license for RalbeTorCameraRaycast module is required.");
                reading = false;
                return;
            }


            m_Camera.transform.position = ray.origin;
            m_Camera.transform.forward = ray.direction;

            // Save the active render texture
            RenderTexture currentActiveRT = RenderTexture.active;
            // Activate our CRC render texture
            RenderTexture.active = m_rt;

            // Render depth texture
            m_Camera.RenderWithShader(m_shader, "RenderType");

            // Async readback
            var req = UnityEngine.Rendering.AsyncGPUReadback.Request(m_rt, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat);

            while (!req.done) {
                // await the next frame (as of now)
                await Task.Yield();
            }
            if (req.hasError) {
                Debug.Log("GPU Readback has failed.");
            } else {
                pixels = req.GetData<Color>(0).ToArray();
            }

            hit = FillHitInfo(pixels, out hitInfo, ray);

            // Restore render texture
            RenderTexture.active = currentActiveRT;

            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = false;
            }

            reading = false;
        }

        public IEnumerator Raycast(Ray ray)
        {
            reading = true;
            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = true;
            }
            hitInfo = new CrcHitInfo();

            if (!m_loader.IsLicensed())
            {
                Debug.LogError("ERROR::: Valid license for RalbeTorCameraRaycast module is required.");
                reading = false;
                yield break;
            }
               

            m_Camera.transform.position = ray.origin;
            m_Camera.transform.forward = ray.direction;

            // Save the active render texture
            RenderTexture currentActiveRT = RenderTexture.active;
            // Activate our CRC render texture
            RenderTexture.active = m_rt;

            m_Camera.RenderWithShader(m_shader, "RenderType");

            // Async readback
            var req = UnityEngine.Rendering.AsyncGPUReadback.Request(m_rt, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat);

            while (!req.done)
                yield return null;
            if (req.hasError)
            {
                Debug.Log("GPU Readback has failed.");
            }
            else
            {
                pixels = req.GetData<Color>(0).ToArray();
            }


            hit = FillHitInfo(pixels, out hitInfo, ray);

            // Restore render texture
            RenderTexture.active = currentActiveRT;

            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = false;
            }

            reading = false;
        }

        private bool RaycastBase(Ray ray, out CrcHitInfo hitInfo) {
            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = true;
            }
            hitInfo = new CrcHitInfo();

            if (!m_loader.IsLicensed())
            {
                Debug.LogError("ERROR::: Valid license for RalbeTorCameraRaycast module is required.");
                return false;
            }

            m_Camera.transform.position = ray.origin;
            m_Camera.transform.forward = ray.direction;

            // Save the active render texture
            RenderTexture currentActiveRT = RenderTexture.active;
            // Activate our CRC render texture
            RenderTexture.active = m_rt;

            // Render depth texture
            m_Camera.RenderWithShader(m_shader, "RenderType");

            // Synchronous readback
            
            // Read our RT back into the readback texture (CRC texture size is always a power of 2 therefore there are no border problems)
            Color[] pixels = ReadbackRenderTexture();
            bool valueOk = FillHitInfo(pixels, out hitInfo, ray);
            // Restore render texture
            RenderTexture.active = currentActiveRT;

            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = false;
            }

            return valueOk;
        }

        private bool GetClosestPixelBase(Ray ray, out CrcHitInfo hitInfo) {

            hitInfo = new CrcHitInfo();
            float min = 0;

            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = true;
            }


            if (!m_loader.IsLicensed())
            {
                Debug.LogError("ERROR::: Valid license for RalbeTorCameraRaycast module is required.");
                return false;
            }

            m_Camera.transform.position = ray.origin;
            m_Camera.transform.forward = ray.direction;

            // Save the active render texture
            RenderTexture currentActiveRT = RenderTexture.active;
            // Activate our CRC render texture
            RenderTexture.active = m_rt;

            // Render depth texture
            m_Camera.RenderWithShader(m_shader, "RenderType");

            // Read our RT back into the readback texture (CRC texture size is always a power of 2 therefore there are no border problems)
            Color[] pixels = ReadbackRenderTexture();
            bool isFirst = true;
            for (int i = 0; i < pixels.Length; i++) {

                int rowIndex = i / m_rt.width;

                if ((i - (rowIndex * m_rt.width))%3 == 0) {
                    // Our shader encodes depth received from Unity camera into an RGB texture to increase precision.
                    // We need to calculate the final depth back at the CPU side:
                    float dist = Vector4.Dot(new Vector4(1, 1.0f / 255.0f, 1.0f / (255.0f * 255.0f), 1.0f / (255.0f * 255.0f * 255.0f)), pixels[i]);

                    if (dist * m_Camera.farClipPlane < m_Camera.nearClipPlane) {
                        continue;
                    }

                    if (isFirst && dist > 0) {
                        min = dist;
                        isFirst = false;
                    } else if (dist > 0 && dist < min) {
                        min = dist;
                    }
                }

               
               
            }
            // Restore render texture
            RenderTexture.active = currentActiveRT;

            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = false;
            }

            // min contains our normalized depth received from the camera shader
            hitInfo.distance = min * m_Camera.farClipPlane;
            hitInfo.point = ray.origin + (ray.direction * hitInfo.distance);

            return !(hitInfo.distance < m_Camera.nearClipPlane);
        }

        public bool GetClosestPixel(Ray ray, ref CrcHitInfo hitInfo) {
            return GetClosestPixelBase(ray,out hitInfo);
        }

        public bool GetClosestPixel(Ray ray, ref CrcHitInfo hitInfo, float maxDistance) {
            m_Camera.farClipPlane = maxDistance;
            return GetClosestPixelBase(ray, out hitInfo);
        }

        public List<GameObject> GetVisibleObjects(Ray ray) {
            return GetVisibleObjectsBase(ray);
        }

        public List<GameObject> GetVisibleObjects(Ray ray, float fieldOfView) {
            m_Camera.fieldOfView = fieldOfView;
            return GetVisibleObjectsBase(ray);
        }

        private List<GameObject> GetVisibleObjectsBase(Ray ray) {
            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = true;
            }

            if (!m_loader.IsLicensed())
            {
                Debug.LogError("ERROR::: Valid license for RalbeTorCameraRaycast module is required.");
                return null;
            }

            m_Camera.transform.position = ray.origin;
            m_Camera.transform.forward = ray.direction;

            // Save the active render texture
            RenderTexture currentActiveRT = RenderTexture.active;
            // Activate our CRC render texture
            RenderTexture.active = m_rt;

            // Render depth texture
            m_Camera.RenderWithShader(m_shader, "RenderType");

            // Synchronous readback

            // Read our RT back into the readback texture (CRC texture size is always a power of 2 therefore there are no border problems)
            Color[] pixels = ReadbackRenderTexture();
            List<GameObject> retval = new List<GameObject>();
            for (int i = 0; i < m_rt.height; i++) {
                for (int k = 0; k < m_rt.width; k++) {
                    if ((k%3 == 2) && m_useIds) {
                        int index = i * m_rt.width + k;
                        if (pixels[index].r != 0 || pixels[index].g != 0 || pixels[index].b != 0 || pixels[index].a != 1)
                        {
                            Color pixel = pixels[index] * 255;
                            if (pixel.g > 0)
                                pixel.r = pixel.r + 1;
                            if (pixel.b > 0)
                                pixel.g += 1;
                            int gameObjectId;
                            if (pixel.r > 0 && pixel.g == 0)
                                gameObjectId = (int)pixel.r;
                            else if (pixel.r > 0 && pixel.g > 0 && pixel.b == 0)
                                gameObjectId = (int)pixel.r * (int)pixel.g;
                            else
                                gameObjectId = (int)pixel.r * (int)pixel.g + (256 * (int)pixel.b);
                            gameObjectId += (int)pixel.a;
                            GameObject visibleObject = LookupTable.Instance.GetGameObject(gameObjectId);
                            if (!retval.Contains(visibleObject) && visibleObject != null)
                                retval.Add(visibleObject);
                        }
                    }
                }
            }
            // Restore render texture
            RenderTexture.active = currentActiveRT;

            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = false;
            }

            return retval;
            
        }

        public Dictionary<GameObject, uint> GetVisibleObjectsCoverage(Ray ray) {
            return GetVisibleObjectsCoverageBase(ray);
        }

        public Dictionary<GameObject, uint> GetVisibleObjectsCoverage(Ray ray, float fieldOfView) {
            m_Camera.fieldOfView = fieldOfView;
            return GetVisibleObjectsCoverageBase(ray);
        }

        private Dictionary<GameObject, uint> GetVisibleObjectsCoverageBase(Ray ray) {
            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = true;
            }
            if (!m_loader.IsLicensed())
            {
                Debug.LogError("ERROR::: Valid license for RalbeTorCameraRaycast module is required.");
                return null;
            }

            m_Camera.transform.position = ray.origin;
            m_Camera.transform.forward = ray.direction; 

            // Save the active render texture
            RenderTexture currentActiveRT = RenderTexture.active;
            // Activate our CRC render texture
            RenderTexture.active = m_rt;

            // Render depth texture
            m_Camera.RenderWithShader(m_shader, "RenderType");

            // Synchronous readback

            // Read our RT back into the readback texture (CRC texture size is always a power of 2 therefore there are no border problems)
            Color[] pixels = ReadbackRenderTexture();
            Dictionary<GameObject, uint> visibleObjects = new Dictionary<GameObject, uint>();
            for (int i = 0; i < m_rt.height; i++) {
                for (int k = 0; k < m_rt.width; k++) {
                    if ((k % 3 == 2) && m_useIds) {
                        int index = i * m_rt.width + k;
                        if (pixels[index].r != 0 || pixels[index].g != 0 || pixels[index].b != 0 || pixels[index].a != 1)
                        {
                            Color pixel = pixels[index] * 255;
                            if (pixel.g > 0)
                                pixel.r = pixel.r + 1;
                            if (pixel.b > 0)
                                pixel.g += 1;
                            int gameObjectId;
                            if (pixel.r > 0 && pixel.g == 0)
                                gameObjectId = (int)pixel.r;
                            else if (pixel.r > 0 && pixel.g > 0 && pixel.b == 0)
                                gameObjectId = (int)pixel.r * (int)pixel.g;
                            else
                                gameObjectId = (int)pixel.r * (int)pixel.g + (256 * (int)pixel.b);
                            gameObjectId += (int)pixel.a;
                            GameObject gameObject = LookupTable.Instance.GetGameObject(gameObjectId);
                            if (gameObject != null) {
                                if (visibleObjects.ContainsKey(gameObject)) {
                                    uint currentValue = visibleObjects[gameObject];
                                    visibleObjects[gameObject] = currentValue + 1;
                                } else {
                                    visibleObjects.Add(gameObject, 1);
                                }
                            }
                        }
                    }
                }
            }
            // Restore render texture
            RenderTexture.active = currentActiveRT;

            if (!m_cameraAlwaysEnabled) {
                m_Camera.enabled = false;
            }

            return visibleObjects;
        }

        private Color[] ReadbackRenderTexture() {
            
            ReadbackTexture.ReadPixels(new Rect(0f, 0f, m_rt.width, m_rt.height), 0, 0);
            return ReadbackTexture.GetPixels();
        }

        public void RegisterLicense(String licenseId, String licenseKey) {
            if (m_loader == null)
                m_loader = m_obj.AddComponent<CameraRaycastLoader>();
            m_loader.RegisterLicense(licenseId, licenseKey);
            m_loader.Initialize();
        }

        public void RegisterLocalLicense(String license) {
            if (m_loader == null)
                m_loader = m_obj.AddComponent<CameraRaycastLoader>();
            m_loader.RegisterLocalLicense(license);
            m_loader.Initialize();
        }

        public void ToggleCullingMask(string layerName) {
            int m_mask = m_Camera.cullingMask;
            m_mask = m_mask ^ (1 << LayerMask.NameToLayer(layerName));
            m_Camera.cullingMask = m_mask;
        }

        public void SetNearClipPlane(float nearClipPlane) {
            m_Camera.nearClipPlane = nearClipPlane;
        }

        public void SetFarClipPlane(float farClipPlane) {
            m_Camera.farClipPlane = farClipPlane;
        }

        public void SetFieldOfView(float fieldOfView) {
            m_Camera.fieldOfView = fieldOfView;
        }

        public void SetCameraAlwaysEnabled(bool alwaysEnabled) {
            m_cameraAlwaysEnabled = alwaysEnabled;
        }

        public void SetParent(Transform transform) {
            m_obj.transform.parent = transform;
        }

        public void SetNumberOfNormalSamples(int samples) {
            int normalSamplesPerX = m_textureWidth / 3;
            int normalSamplesRest = m_textureWidth - normalSamplesPerX * 3;
            m_normalSamplesPerRow = normalSamplesPerX;
            if (normalSamplesRest > 1)
                ++m_normalSamplesPerRow;
            int totalSurfaceNormals = m_textureHeight * m_normalSamplesPerRow; 
            m_normalSamples = Mathf.Clamp(samples, 1, totalSurfaceNormals);
        }

        public float GetNearClipPlane() {
            return m_Camera.nearClipPlane;
        }

        public float GetFarClipPlane() {
            return m_Camera.farClipPlane;
        }

        public float GetFieldOfView() {
            return m_Camera.fieldOfView;
        }

        public bool GetCameraAlwaysEnabled() {
            return m_cameraAlwaysEnabled;
        }

        public CrcHitInfo GetHitInfo() {
            return hitInfo;
        }

        public bool IsReadingBack() {
            return reading;
        }

        public bool Hit() {
            return hit;
        }

        public Camera GetCamera() {
            return m_Camera;
        }


        private int GetNormalStartingIndex()
        {
            int normalSamplesStartIndex = m_normalSamples / 2;
            int startingIndex = m_textureWidth * m_textureHeight / 2;
            if (m_textureWidth % 3 == 0)
                startingIndex -= 2;
            else if (m_textureWidth % 3 == 1)
                startingIndex -= 3;
            else
                startingIndex -= 1;
            if (m_normalSamples % 2 == 0)
                --normalSamplesStartIndex;

            for (int i = 0; i < normalSamplesStartIndex; i++) {
                int rowIndex = startingIndex / m_rt.width;
                int restIndex = startingIndex - rowIndex * m_rt.width;
                if (restIndex == 0){
                    if (m_textureWidth % 3 == 0)
                        startingIndex -= 2;
                    else if (m_textureWidth % 3 == 1)
                        startingIndex -= 3;
                    else
                        startingIndex -= 1;
                    continue;
                }
                if (restIndex == 1)
                {
                    if (m_textureWidth % 3 == 0)
                        startingIndex -= 3;
                    else if (m_textureWidth % 3 == 1)
                        startingIndex -= 4;
                    else
                        startingIndex -= 2;
                        continue;
                }
                if (restIndex == 2)
                {
                    if (m_textureWidth % 3 == 0)
                        startingIndex -= 4;
                    else if (m_textureWidth % 3 == 1)
                        startingIndex -= 5;
                    else
                        startingIndex -= 3;
                        continue;
                }
                else
                   startingIndex -= 3;

            }

            return startingIndex;

        }

        private Color GammaToLinearSpace(Color color) {
            return new Color { r = Mathf.GammaToLinearSpace(color.r), 
                g = Mathf.GammaToLinearSpace(color.g), 
                b = Mathf.GammaToLinearSpace(color.b), 
                a = Mathf.GammaToLinearSpace(color.a) };
        }
    }
}
