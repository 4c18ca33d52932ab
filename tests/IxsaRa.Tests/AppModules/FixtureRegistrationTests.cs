/*
 * Checks that models reported by the Nexus object loader or the GLoD runtime get a Fixture that is
 * registered under the object's name on the first frame. An object reported without a
 * RalbeTorNexusObject gets no Fixture, and clearing the fixture manager removes the registered
 * names.
 */
using System.Collections.Generic;
using Galdatec.RalbeTorNexus;
using IxsaRa.Core;
using IxsaRa.GLoD;
using IxsaRa.Tests.AppStart;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class FixtureRegistrationTests
    {
        [Fact]
        public void LoadedModelsBecomeFixturesByNameUntilTheSceneIsCleared()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            Assert.NotNull(Fixtures.FixtureManager.instance);

            var pump = new GameObject("Pump");
            pump.AddComponent<RalbeTorNexusObject>();
            NexusLoaderManager.instance.GetComponent<RalbeTorNexusObjectLoader>().onLoaded.Invoke(pump);
            var tank = new GameObject("Tank");
            // A GLoD object becomes a fixture without any Nexus component.
            GLoDLoaderManager.instance.glodRuntime.onLoaded.Invoke(new List<GLoDObject> { tank.AddComponent<GLoDObject>() });
            var plain = new GameObject("Floor");
            NexusLoaderManager.instance.GetComponent<RalbeTorNexusObjectLoader>().onLoaded.Invoke(plain); // no Nexus object: no fixture

            UnityEngine.StandIn.Player.Step(AppStartHost.Dt); // fixtures register on their first frame
            Assert.Same(pump.GetComponent<Fixture>(), Fixture.Lookup("Pump"));
            Assert.Same(tank.GetComponent<Fixture>(), Fixture.Lookup("Tank"));
            Assert.Null(plain.GetComponent<Fixture>());

            // Clear removes the registered ids, so Pump is gone from the list.
            Fixtures.FixtureManager.instance.Clear();
            Assert.DoesNotContain("Pump", Fixture.ListFixtureIds());
        }
    }
}
