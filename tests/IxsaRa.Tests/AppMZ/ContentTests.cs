using System;
using IxsaRa.Core;
using IxsaRa.Tests.Behavior;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppMZ
{
    [Collection("Engine")]
    public class ContentTests : IDisposable
    {
        public ContentTests() { Player.Reset(); Fixture.ClearFixtures(); Offline.Connection(); }
        public void Dispose() { Player.Reset(); Fixture.ClearFixtures(); }

        [Fact]
        public void TimeAndDateAreShownInGermanFormatEverySecond()
        {
            var go = SceneFields.InactiveRoot("Clock");
            var text = go.AddComponent<TextMeshProUGUI>();
            go.AddComponent<TimeDateUpdater>().With("textMeshProComponent", text);
            go.SetActive(true);
            Player.Step(0.02f);
            string[] lines = text.text.Split('\n');
            Assert.Matches(@"^\d\d:\d\d:\d\d$", lines[0]);
            Assert.Equal(DateTime.Now.ToString("dd.MM.yyyy"), lines[1]);
        }
    }
}
