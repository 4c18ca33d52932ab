using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The rope demo placed in the scene the app opens: its handles become draggable when the scene is set up.</summary>
    [Collection("Engine")]
    public class RopeDemoTests
    {
        [Fact]
        public void RopeIsABezierBetweenTheHandlesBentAlongTheirRecentMotion()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            GameObject root = SceneFields.InactiveRoot("RopeDemo");
            RopeHandle Handle(string n, Vector3 at)
            {
                GameObject h = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                h.name = n;
                h.transform.SetParent(root.transform, false);
                h.transform.localPosition = at;
                return h.AddComponent<RopeHandle>();
            }
            RopeHandle a = Handle("RopeHandleA", new Vector3(-1, 1, 0)), b = Handle("RopeHandleB", new Vector3(1, 1, 0));
            GameObject button = root.Child("StartStop");
            var click = button.AddComponent<Button>();
            var rope = root.AddComponent<RopeSimulator>();
            rope.ropeHandle1 = a;
            rope.ropeHandle2 = b;
            rope.UIButton_StartStop = Offline.Local(button.AddComponent<IxsaRa.UI.UIButton>(), "StartStop");
            rope.rotator = root.Child("Wheel").AddComponent<Rotator>();
            root.SetActive(true);
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));
            Assert.NotNull(a.GetComponent<DragHandle>()); // joined to the scene's object dragging
            Assert.NotNull(a.GetComponentInChildren<DragTrigger>());

            // handle A is pulled up, handle B pushed forward: 0.05 a frame for 0.6 s (the history keeps 0.4 s)
            for (int i = 0; i < 30; i++)
            {
                a.transform.position += new Vector3(0, 0.05f, 0);
                b.transform.position += new Vector3(0, 0, 0.05f);
                UnityEngine.StandIn.Player.Step(0.02f);
            }
            var line = root.GetComponent<LineRenderer>();
            Assert.Equal(101, line.positionCount);
            Assert.Equal(a.transform.position, line.GetPosition(0));
            Assert.Equal(b.transform.position, line.GetPosition(100));
            // 20 frames of 0.05 in the window: the inner points lie 0.5 m ahead along the own motion, 0.125 m along the other's
            Vector3 quarter = Vector3.Lerp(a.transform.position, b.transform.position, 0.25f) + new Vector3(0, 0.5f, 0.125f);
            Assert.True(Vector3.Distance(quarter, root.transform.Find("Bezier2").position) < 0.06f, root.transform.Find("Bezier2").position.ToString());
            Assert.True(line.GetPosition(50).y > (a.transform.position.y + b.transform.position.y) / 2);

            click.onClick.Invoke(); // the start/stop button stops the rotator
            Assert.False(rope.rotator.enabledFLag);
        }
    }
}
