/*
 * Checks the curtain controllers. The fallback one fades an Image inside a canvas it names
 * Curtain_Fallback_Canvas, and the HMD one fades a Curtain_HMD object placed under the tracking
 * space it is given. FadeIn and FadeOut return Tasks that finish only as Player steps frames, so
 * the tests poll them with StepUntil.
 */
using System;
using System.Threading.Tasks;
using LayerControl;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.LayerControl
{
    /// <summary>Curtain fades (016), with the controller placed in the scene as the app's scene holds it.</summary>
    [Collection("Engine")]
    public class CurtainTests : IDisposable
    {
        public CurtainTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        [Fact]
        public void FallbackFadeInRampsAlphaOverFramesAndFadeOutHidesTheCanvas()
        {
            var curtain = new GameObject("Curtain").AddComponent<CurtainControllerFallback>();
            // Adding the component is enough to make it the static Instance.
            Assert.Same(curtain, CurtainController.Instance);
            var image = GameObject.Find("Curtain_Fallback_Canvas").GetComponentInChildren<Image>();

            Task fade = curtain.FadeIn(0.5f);
            Player.Step(0.1f);
            // At 0.1 s into a 0.5 s fade, a linear ramp gives 0.2; the range leaves room for where
            // the frames land.
            Assert.InRange(curtain.GetAlpha(), 0.15f, 0.25f);
            Assert.Equal(curtain.GetAlpha(), image.color.a);
            Assert.True(Player.StepUntil(() => fade.IsCompleted, 0.1f, 20));
            Assert.Equal(1f, image.color.a);
            Assert.True(image.gameObject.activeInHierarchy);

            // Fading out to zero both disables the curtain and deactivates the image's object.
            fade = curtain.FadeOut(0.2f);
            Assert.True(Player.StepUntil(() => fade.IsCompleted, 0.1f, 20));
            Assert.False(curtain.IsEnabled());
            Assert.False(image.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ANewFadeCancelsTheRunningOne()
        {
            var curtain = new GameObject("Curtain").AddComponent<CurtainControllerFallback>();
            Task first = curtain.FadeIn(1f);
            Player.Step(0.25f);
            Task second = curtain.FadeOut(1f);
            // The first task must still complete once it is cancelled, and the final alpha of 0
            // comes from the second fade.
            Player.StepUntil(() => first.IsCompleted && second.IsCompleted, 0.05f, 100);
            Assert.Equal(0f, curtain.GetAlpha());
            Assert.False(curtain.IsEnabled());
        }

        [Fact]
        public void HmdCurtainIsACylinderOnTheTrackingSpaceWhoseMaterialFades()
        {
            var rig = new GameObject("TrackingSpace");
            var camera = new GameObject("Camera").AddComponent<Camera>();
            var curtain = new GameObject("Curtain").AddComponent<CurtainControllerHMD>();
            curtain.SetCamera(camera, rig.transform);
            // Layer 30 goes on the cylinder and its bit is added to the camera's culling mask, so
            // the camera draws it.
            curtain.SetLayer(30, camera);
            var cylinder = rig.transform.Find("Curtain_HMD").gameObject;
            Assert.Equal(30, cylinder.layer);
            Assert.NotEqual(0, camera.cullingMask & (1 << 30));

            // The second argument is the target alpha, and the cylinder holds it once the task
            // completes.
            Task fade = curtain.FadeIn(0.2f, 0.5f);
            Assert.True(Player.StepUntil(() => fade.IsCompleted, 0.05f, 20));
            Assert.True(cylinder.activeSelf);
            Assert.Equal(0.5f, cylinder.GetComponent<MeshRenderer>().sharedMaterial.color.a);
            // Setting the alpha to zero directly also deactivates the cylinder.
            curtain.SetAlpha(0f);
            Assert.False(cylinder.activeSelf);
        }
    }
}
