using System.Linq;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxsaRa.Tests.Tools
{
    /// <summary>The program started into the test hall with its tools initialised on the desktop rig.</summary>
    public sealed class ToolRig : System.IDisposable
    {
        public readonly AppStartHost Host;
        public ViewingSetup Rig => ViewingSetupManager.instance.GetViewingSetup();
        public GameObject Origin => Rig.interactionOriginList[0];
        public Camera Camera => Rig.GetCameraGO(0).GetComponent<Camera>();

        public static readonly string[] SceneTools = { "RayPointerTool", "MeasurementTool", "ScribbleTool", "FlashlightTool", "SettingsTool", "SceneSelectionTool", "EditTool" };

        /// <summary>The hall lists the tools of SceneTools; editHall adds further scene settings; yard: the backend also serves the second scene.</summary>
        public ToolRig(System.Action<JsonObject> editHall = null, bool yard = false)
        {
            Host = new AppStartHost(yard: yard, editHall: hall =>
            {
                var tools = new JsonArray();
                foreach (var t in SceneTools) tools.Add(new JsonObject { ["name"] = t });
                hall["toolSettings"] = new JsonObject { ["toolDescriptions"] = tools };
                editHall?.Invoke(hall);
            });
            Host.Build();
            Xunit.Assert.True(Host.Until(Host.InLobby));
            Host.StartSessionInHall();
            Xunit.Assert.True(Host.Until(Host.SceneLoaded));
        }

        public ToolSelectionContextMenu Menu => Origin.GetComponent<ToolSelectionContextMenu>();

        /// <summary>Chooses a tool as its radial-menu button does.</summary>
        public T Select<T>() where T : ToolBaseClass { var t = Tool<T>(); Menu.SelectTool(t); Step(); return t; }

        /// <summary>Left mouse button pressed over world point a, held while moving to b, released there.</summary>
        public void Drag(Vector3 a, Vector3 b, int frames = 3)
        {
            PointAt(a); Action("MouseButtonLeft").Press(); Step(2);
            for (int i = 1; i <= frames; i++) { PointAt(Vector3.Lerp(a, b, i / (float)frames)); Step(); }
            Action("MouseButtonLeft").Release(); Step(2);
        }

        public T Tool<T>() where T : ToolBaseClass => Origin.GetComponents<T>().Last();
        public InputAction Action(string name) => ApplicationManager.instance.ixsaraIA.FindAction(name);
        public void Step(int frames = 1) { for (int i = 0; i < frames; i++) UnityEngine.StandIn.Player.Step(AppStartHost.Dt); }

        /// <summary>Mouse at the screen point where the world point p is seen.</summary>
        public void PointAt(Vector3 p)
        {
            Camera c = Camera;
            Vector3 l = c.transform.InverseTransformDirection(p - c.transform.position);
            float tan = Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = l.x / l.z / (tan * c.aspect), y = l.y / l.z / tan;
            var screen = new Vector2((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height);
            Action("MouseScreenSpacePos").SetValue(screen);
            Mouse.current.position.value = screen;
        }

        /// <summary>A box collider the ray can hit, standing in front of the camera.</summary>
        public GameObject Wall(Vector3 centre, Vector3 size)
        {
            var go = new GameObject("Wall");
            go.transform.position = centre;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        public void Dispose() => Host.Dispose();
    }
}
