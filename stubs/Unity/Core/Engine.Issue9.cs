// Stand-in for engine members used by the application start (Unity engine): window/display values the host sets, deep links, rigidbody settings, renderer bounds, PlayerInput. No dynamics, nothing drawn.
using System;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public RefreshRate refreshRate;
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
    }

    public static partial class Screen
    {
        public static bool fullScreen { get; set; }
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = width, height = height, refreshRate = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public static partial class Application
    {
        /// <summary>The deep link the app was opened with (set by the host); "" when none.</summary>
        public static string absoluteURL { get; set; } = "";
        public static event Action<string> deepLinkActivated;

        /// <summary>Host side: opens a deep link while the app runs.</summary>
        public static void ActivateDeepLink(string url)
        {
            absoluteURL = url;
            deepLinkActivated?.Invoke(url);
        }
    }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public partial class Rigidbody
    {
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public CollisionDetectionMode collisionDetectionMode;
    }

    public partial class PhysicsMaterial : Object { }

    public partial class Collider
    {
        public PhysicsMaterial material;
    }

    public partial class Renderer
    {
        /// <summary>World-space box of the mesh (from its MeshFilter) under the transform; a point at the position when there is no mesh.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z));
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }
    }

    public partial class Shader
    {
        static readonly System.Collections.Generic.HashSet<string> globalKeywords = new System.Collections.Generic.HashSet<string>();
        static Shader() { StandIn.Player.ResetHooks += () => globalKeywords.Clear(); }
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>Holds the action asset of the application (set by the scene/host).</summary>
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }
}

namespace UnityEngine.XR
{
    public class XRDisplaySubsystem
    {
        /// <summary>No headset is attached: no refresh rate.</summary>
        public bool TryGetDisplayRefreshRate(out float refreshRate) { refreshRate = 0; return false; }
    }
}

namespace UnityEngine.XR.Management
{
    public partial class XRLoader
    {
        /// <summary>The subsystem of type T the host's stand-in device carries (none without a device).</summary>
        public T GetLoadedSubsystem<T>() where T : class => subsystems.OfType<T>().FirstOrDefault();
    }

    public partial class XRManagerSettings
    {
        /// <summary>No XR loader is active without a device; the host sets one for a stand-in device.</summary>
        public XRLoader activeLoader { get; set; }
    }
}

namespace UnityEngine
{
    public partial class PhysicsMaterial
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is rendered: the file written is a blank PNG of the screen's size.</summary>
        public static void CaptureScreenshot(string filename)
        {
            using var file = System.IO.File.Create(filename);
            new StbImageWriteSharp.ImageWriter().WritePng(new byte[Screen.width * Screen.height * 4], Screen.width, Screen.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
        }
    }

    public partial class Camera
    {
        /// <summary>Nothing is drawn; the target texture keeps its (blank) content.</summary>
        public void Render() { }
    }

    public partial class Texture2D
    {
        /// <summary>The texture's pixels as a JPEG (StbImageWriteSharp); rows are written top first.</summary>
        public byte[] EncodeToJPG(int quality = 75)
        {
            byte[] topFirst = FlipRows(Pixels, width, height);
            using var stream = new System.IO.MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(topFirst, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }
    }
}

namespace UnityEngine
{
    /// <summary>Collision details passed to OnCollisionEnter (no dynamics here: only what the host reports).</summary>
    public partial class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
    }
}

namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
