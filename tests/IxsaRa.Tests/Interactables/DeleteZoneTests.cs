/*
 * Tests delete zones through trigger contacts from the engine's physics. A DeleteZone sits on a
 * box collider. An interactable carrying DeleteZoneInteractableExtension is grabbed and released
 * by calling the XR interaction manager directly. The first test leaves the delete policy at its
 * default and covers the guard that ignores the first release, the warning feedback while a held
 * object is inside, and deletion on release. The second sets the OnTriggerEnter policy and shows
 * that passing through an ordinary trigger does not delete the held object, while entering a
 * DeleteZone does.
 */
using System;
using IxsaRa.Interactables;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using Xunit;

namespace IxsaRa.Tests.Interactables
{
    /// <summary>Delete zones (006) with trigger messages from the physics stand-in.</summary>
    [Collection("Engine")]
    public class DeleteZoneTests : IDisposable
    {
        public DeleteZoneTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        [Fact]
        public void HeldObjectReleasedInsideAZoneIsDeletedButNotOnItsFirstRelease()
        {
            var bin = new GameObject("Bin");
            // The bin keeps the default box size, and the trash gets a 0.2 box, so the trash
            // overlaps the bin only near the origin.
            bin.AddComponent<BoxCollider>();
            var zone = bin.AddComponent<DeleteZone>();
            var warning = new GameObject("Warning");
            warning.SetActive(false);
            zone.deletionFeedbackObjects.Add(warning);
            var trash = new GameObject("Trash");
            trash.transform.position = new Vector3(5, 0, 0);
            var grab = trash.AddComponent<IxsaRa.Interactables.BaseInteractable>();
            trash.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            trash.AddComponent<DeleteZoneInteractableExtension>();
            var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
            var manager = grab.interactionManager;
            // One step lets the physics register both colliders at their start positions before
            // anything moves.
            Player.Step(0.02f);

            trash.transform.position = Vector3.zero;                          // dropped in the zone right after spawning:
            Player.Step(0.02f);                                               // not held, so the entry is not counted
            manager.SelectEnter(hand, grab);
            manager.SelectExit(hand, grab);                                   // the first release only disarms the guard
            // A destroyed Unity object compares equal to null, so trash == null being false means
            // the trash still exists.
            Player.Step(0.02f);
            Assert.False(trash == null);

            manager.SelectEnter(hand, grab);
            // Moving out and back in while held produces a fresh entry that counts. At x = 0.2 the
            // trash lies inside the bin, and the warning comes on.
            trash.transform.position = new Vector3(5, 0, 0);
            Player.Step(0.02f);
            trash.transform.position = new Vector3(0.2f, 0, 0);
            Player.Step(0.02f);
            Assert.True(warning.activeSelf);
            // Releasing while inside deletes the trash, and the warning goes off with it.
            manager.SelectExit(hand, grab);
            Player.Step(0.02f);

            Assert.True(trash == null);
            Assert.False(warning.activeSelf);
        }

        [Fact]
        public void WithTheEntryPolicyOnlyADeleteZoneDeletesTheHeldObject()
        {
            var shelf = new GameObject("Shelf");
            // The shelf is a plain trigger collider with no DeleteZone.
            shelf.AddComponent<BoxCollider>().isTrigger = true;
            var bin = new GameObject("Bin");
            bin.transform.position = new Vector3(3, 0, 0);
            bin.AddComponent<BoxCollider>();
            bin.AddComponent<DeleteZone>();
            var trash = new GameObject("Trash");
            trash.transform.position = new Vector3(-3, 0, 0);
            var grab = trash.AddComponent<IxsaRa.Interactables.BaseInteractable>();
            trash.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            // With OnTriggerEnter the trash is deleted on entering a zone while held, without
            // waiting for a release.
            trash.AddComponent<DeleteZoneInteractableExtension>().deletePolicy = DeleteZoneInteractableExtension.DeletePolicy.OnTriggerEnter;
            var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
            var manager = grab.interactionManager;
            Player.Step(0.02f);
            manager.SelectEnter(hand, grab);
            manager.SelectExit(hand, grab);                                   // the first release only disarms the guard

            manager.SelectEnter(hand, grab);
            trash.transform.position = Vector3.zero;                          // carried through the shelf
            Player.Step(0.02f);
            // Passing through the shelf's trigger leaves the trash alive.
            Assert.False(trash == null);
            // Entering the bin at x = 3 while still held is enough to delete it.
            trash.transform.position = new Vector3(3, 0, 0);
            Player.Step(0.02f);
            Assert.True(trash == null);
        }
    }
}
