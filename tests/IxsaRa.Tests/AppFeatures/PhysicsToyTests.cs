/*
 * Three physics toys are checked: a spawn area that keeps one ball inside it, a web shooter that
 * fires a clone of its bullet prefab, and a reset trigger that puts a dragged object back. The two
 * networked tests enter the hall through an AppStartHost and wait for registration and lock or
 * ownership before they act, while the shooter test needs no room. Ball builds the prefabs the
 * toys clone and parks them under an inactive holder, so the template itself never runs.
 */
using System;
using System.Linq;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Physics toys of the demo scenes; the networked ones in the hall the app entered (its room).</summary>
    [Collection("Engine")]
    public class PhysicsToyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the player and the fixture registry are
        /// reset both before and after each test, which keeps toys and clones from leaking between
        /// tests.
        /// </summary>
        public PhysicsToyTests() { Player.Reset(); Fixture.ClearFixtures(); }
        public void Dispose() { Player.Reset(); Fixture.ClearFixtures(); }

        /// <summary>A prefab: under an inactive holder, so it never wakes itself.</summary>
        static GameObject Ball(string name)
        {
            GameObject holder = GameObject.Find("Prefabs") ?? SceneFields.InactiveRoot("Prefabs");
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ball.name = name;
            ball.transform.localScale = new Vector3(0.2f, 0.2f, 0.2f);
            ball.transform.SetParent(holder.transform, false);
            ball.AddComponent<Rigidbody>();
            return ball;
        }

        [Fact]
        public void SpawnAreaKeepsOneBallInTheAreaAndSpawnsANewOneWhenItIsTakenOut()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            GameObject area = GameObject.CreatePrimitive(PrimitiveType.Cube);
            area.name = "BallSpawn";
            // The area stays inactive until prefab, name and registration mode are set, so the
            // spawner's start-up already sees them.
            area.SetActive(false);
            area.transform.position = new Vector3(2, 1, 0);
            area.GetComponent<Collider>().isTrigger = true;
            var spawner = area.AddComponent<SpawnArea>();
            spawner.registrationMode = NetworkRegistrationMode.Link; // placed in the scene
            spawner.networkName = "BallSpawn";
            spawner.prefab = Ball("Ball");
            area.SetActive(true);
            // Instantiate names each copy "Ball(Clone)", so counting by that name finds the
            // spawned balls and not the prefab named "Ball".
            GameObject[] Balls() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "Ball(Clone)").Select(t => t.gameObject).ToArray();
            Assert.True(host.Until(() => Balls().Length == 1, 300));
            GameObject first = Balls()[0];
            Assert.Equal(area.transform.position, first.transform.position);
            Assert.True(spawner.IsLockedByMe());

            Player.Step(0.02f);
            Assert.Single(Balls());
            // The ball leaves the trigger in one jump, and one step later there must be two balls,
            // with the new one at the area's centre.
            first.transform.position = new Vector3(5, 1, 0); // taken out of the area
            Player.Step(0.02f);
            Assert.Equal(2, Balls().Length);
            Assert.Equal(area.transform.position, Balls().Single(b => b != first).transform.position);
        }

        [Fact]
        public void WebShotLeavesFromTheShooterAlongItsForward()
        {
            var shooter = new GameObject("Shooter").AddComponent<ShootingWeb>();
            shooter.transform.position = new Vector3(0, 1, 0);
            // A 90 degree yaw turns forward from +z to +x, so the shot should leave along +x; with
            // a fixed step of 0.02 s the expected speed is 500 × 0.02 = 10.
            shooter.transform.rotation = Quaternion.Euler(0, 90, 0);
            shooter.bullet = Ball("Web");
            shooter.Shoot();
            Rigidbody shot = GameObject.Find("Web(Clone)").GetComponent<Rigidbody>();
            Assert.Equal(new Vector3(0, 1, 0), shot.transform.position);
            Assert.True(Vector3.Distance(new Vector3(500 * Time.fixedDeltaTime, 0, 0), shot.linearVelocity) < 1e-3f);
        }

        [Fact]
        public void ResetTriggerPutsTheOwnersDraggedObjectBack()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = "Crate";
            box.SetActive(false);
            box.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            box.transform.position = new Vector3(1, 1, 1);
            var handle = box.AddComponent<DragHandle>(); // a crate this user put into the room
            handle.networkName = "Crate";
            handle.registrationMode = NetworkRegistrationMode.FromLocal;
            box.SetActive(true);
            // The reset acts on the owner's object, so the test waits until the crate is
            // registered and owned here.
            Assert.True(host.Until(() => handle.IsReady() && handle.IsOwnedByMe(), 300));
            GameObject pit = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pit.transform.position = new Vector3(0, -5, 0);
            pit.GetComponent<Collider>().isTrigger = true;
            pit.AddComponent<RalraVia_ObjectResetTrigger>();
            // One step lets the trigger join the scene before the crate is dropped into it;
            // afterwards the crate must be back at (1, 1, 1), where it stood when it was
            // activated.
            Player.Step(0.02f);

            box.transform.position = new Vector3(0, -5, 0); // dropped into the pit
            Player.Step(0.02f);
            Assert.Equal(new Vector3(1, 1, 1), box.transform.position);
        }
    }
}
