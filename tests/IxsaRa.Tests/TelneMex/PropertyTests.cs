using System.Collections.Generic;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class PropertyTests : NetTest
    {
        [Fact]
        public void EveryPropertyKindReachesTheOtherClient()
        {
            NetworkConnection a = Connect("A"), b = Connect("B");
            var cube = Spawn<NetworkLocalTransformObject>(a, "Cube");
            var probe = Spawn<PropertyProbe>(a, "PropertyProbe");
            var cubeOnB = CopyOn<NetworkLocalTransformObject>(b, cube);
            var onB = CopyOn<PropertyProbe>(b, probe);
            Assert.Equal(1, onB.transform.GetSiblingIndex());

            probe.count.Set(5);
            probe.tags.Set(new List<string> { "red", "round" });
            probe.votes.Set(3);
            probe.speed = 2.5f;
            probe.color.Set(Color.red);
            probe.lampOn.Set(false);
            probe.transform.Find("Panel").GetComponent<RectTransform>().sizeDelta = new Vector2(200, 50);
            probe.target.Set(cube);
            probe.sibling.Set(0);

            Assert.True(Pump(() => onB.shownCount == 5 && onB.speed == 2.5f && onB.target.Get() == cubeOnB
                && !onB.transform.Find("Lamp").gameObject.activeSelf && onB.votes.Get() == 3 && onB.transform.GetSiblingIndex() == 0
                && onB.transform.Find("Panel").GetComponent<RectTransform>().sizeDelta == new Vector2(200, 50)));
            Assert.Equal(new List<string> { "red", "round" }, onB.tags.Get());
            Assert.Equal(Color.red, onB.material.GetColor("_Color"));
            // The aggregate's value is what the server sums up, also for the client that set it.
            Assert.Equal(3, probe.votes.Get());
            // The received size is the panel's rect size, not also its scale.
            Assert.Equal(Vector3.one, onB.transform.Find("Panel").localScale);

            // Values typed into a bound UI input are sent as well.
            probe.count.SetFromString("7");
            probe.votes.SetFromString("4");
            Assert.True(Pump(() => onB.shownCount == 7 && onB.votes.Get() == 4));
        }
    }
}
