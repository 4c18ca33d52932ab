/*
 * Tests three toy components directly on the engine, without the app host. SawGame moves its blade
 * from the two handles' positions and frees both logs once sawing progress reaches its limit.
 * SwordBreakable replaces the sword with two half-size copies when a layer 6 object touches it.
 * Rotator turns at a set speed until toggled off.
 */
using System;
using IxsaRa.Core;
using IxsaRa.Tests.Behavior;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    [Collection("Engine")]
    public class ToyTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test. The constructor resets the player, clears
        /// fixtures and opens an offline connection, and Dispose resets again afterwards.
        /// </summary>
        public ToyTests() { Player.Reset(); Fixture.ClearFixtures(); Offline.Connection(); }
        public void Dispose() { Player.Reset(); Fixture.ClearFixtures(); }

        [Fact]
        public void SawingMovesTheBladeAndDropsTheLogsAtTheLimit()
        {
            GameObject root = SceneFields.InactiveRoot("SawGame");
            GameObject blade = root.Child("Blade", new Vector3(0, 1, 0));
            GameObject left = root.Child("LeftHandle", new Vector3(0, 1, 0));
            GameObject right = root.Child("RightHandle", new Vector3(0, 1, 0));
            Rigidbody logLeft = root.Child("LogLeft").AddComponent<Rigidbody>();
            Rigidbody logRight = root.Child("LogRight").AddComponent<Rigidbody>();
            // Both logs stay kinematic, held in place, until sawing reaches the limit.
            logLeft.isKinematic = logRight.isKinematic = true;
            var game = Offline.Local(root.AddComponent<SawGame>(), "SawGame")
                .With("sawPosRange", 0.5f).With("progressLimit", 1f).With("leftHandle", left).With("rightHandle", right)
                .With("logLeft", logLeft.gameObject).With("logRight", logRight.gameObject)
                .With("sawParticles", root.AddComponent<ParticleSystem>());
            game.sawBlade = blade;
            foreach (var h in new[] { left, right })
            {
                Offline.Local(h.AddComponent<DragHandle>(), h.name);
                // Each handle gets a local DragHandle and a SawHandle tied to the game, flagged as
                // the left one or not.
                h.AddComponent<SawHandle>().With("sawGameController", game).With("leftHandle", h == left);
            }
            root.SetActive(true);
            Player.Step(0.02f);
            game.ResetSawProgress(); // the reset button: takes the game

            left.transform.localPosition = new Vector3(0, 1, 0.2f);
            right.transform.localPosition = new Vector3(0, 1, 0.1f);
            Player.Step(0.02f);
            // The blade's z is the mean of the two handles: (0.2 + 0.1) / 2 = 0.15.
            Assert.Equal(0.15f, blade.transform.localPosition.z, 4);
            // Progress 0.15 of 1 lowers the blade by 0.15 of its 0.5 range.
            Assert.Equal(1f - 0.075f, blade.transform.localPosition.y, 4);
            Assert.True(logLeft.isKinematic);

            // Six alternating strokes drive progress to the limit of 1, which releases both logs.
            for (int i = 0; i < 6; i++)
            {
                float z = i % 2 == 0 ? -0.3f : 0.3f; // blade travel clamped to 0.3
                left.transform.localPosition = right.transform.localPosition = new Vector3(0, 1, z);
                Player.Step(0.02f);
            }
            Assert.False(logLeft.isKinematic);
            Assert.False(logRight.isKinematic);

            // Resetting makes the logs kinematic again and raises the blade back to height 1.
            game.ResetSawProgress();
            Assert.True(logLeft.isKinematic);
            Assert.Equal(1f, blade.transform.localPosition.y, 4);
        }
    
        [Fact]
        public void SwordBreaksIntoTwoHalfSizeCopiesWhenABladeLayerObjectHitsIt()
        {
            // The template is inactive, so the name and activeSelf filter below counts only the
            // two spawned halves.
            var piece = new GameObject("Half");
            piece.SetActive(false);
            var sword = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sword.name = "Sword";
            // Halving the 1 x 2 x 1 sword gives a scale of 0.5 x 1 x 0.5 for each piece.
            sword.transform.localScale = new Vector3(1, 2, 1);
            sword.GetComponent<Collider>().isTrigger = true;
            sword.AddComponent<SwordBreakable>().prefab = piece;
            var stone = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The stone starts outside the sword, so each later move into it is a fresh contact.
            stone.transform.position = new Vector3(5, 0, 0);
            stone.AddComponent<Rigidbody>();
            Player.Step(0.02f);

            stone.transform.position = Vector3.zero; // layer 0: nothing happens
            Player.Step(0.02f);
            Assert.True(sword.activeSelf);

            stone.transform.position = new Vector3(5, 0, 0);
            Player.Step(0.02f);
            // The stone first leaves the sword, then switches to layer 6 and enters again.
            stone.layer = 6;
            stone.transform.position = Vector3.zero;
            Player.Step(0.02f);
            Assert.False(sword.activeSelf);
            var halves = System.Array.FindAll(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("Half") && t.gameObject.activeSelf);
            Assert.Equal(2, halves.Length);
            Assert.All(halves, h => Assert.Equal(new Vector3(0.5f, 1, 0.5f), h.localScale));
            // One half is placed at x = 0.5.
            Assert.Contains(halves, h => h.position.x == 0.5f);
        }

        [Fact]
        public void RotatorSpinsUntilToggledOff()
        {
            var wheel = new GameObject("Wheel").AddComponent<Rotator>();
            wheel.rotVelocity = 90f;
            Player.Step(0.25f);
            Player.Step(0.25f);
            // Two steps of 0.25 s at 90 degrees per second give 45 degrees about x.
            Assert.Equal(45f, wheel.transform.localRotation.eulerAngles.x, 1);
            wheel.ToggleSetEnabledFlag();
            Player.Step(0.25f);
            // After the toggle, another 0.25 s step leaves the angle at 45 degrees.
            Assert.Equal(45f, wheel.transform.localRotation.eulerAngles.x, 1);
        }
    }
}
