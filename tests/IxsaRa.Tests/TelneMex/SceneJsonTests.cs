/*
 * Saves a cube with a child cube as JSON and rebuilds the tree from the prefab named in each
 * node's type, checking that the transforms, the uid, the child structure and the persistence
 * level survive. A type that names no prefab gives null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.TelneMex
{
    [Collection("Engine")]
    public class SceneJsonTests : NetTest
    {
        [Fact]
        public void ObjectTreeIsSavedAsJsonAndLoadedAgainFromPrefabs()
        {
            NetworkConnection a = Connect("A");
            var table = Spawn<NetworkLocalTransformObject>(a, "Cube");
            var leg = Spawn<NetworkLocalTransformObject>(a, "Cube");
            leg.transform.SetParent(table.transform, false);
            table.transform.localPosition = new Vector3(1, 0, 2);
            table.transform.localRotation = Quaternion.Euler(0, 90, 0);
            leg.transform.localScale = new Vector3(0.1f, 1, 0.1f);
            table.uid.Set("table-1");
            // Two frames pass after the changes before ToJson reads them.
            Frames(2);

            JObject json = table.ToJson(0);
            Assert.Equal("Cube", (string)json["type"]);
            Assert.Equal("table-1", (string)json["uid"]);
            Assert.Equal(1f, (float)json["position"]["x"]);
            // Rotation is stored as Euler degrees, so the 90° yaw is read back from y to three
            // decimals.
            Assert.Equal(90f, (float)json["rotation"]["y"], 3);
            Assert.Single((JArray)json["children"]);

            var holder = new GameObject("Loaded");
            var loaded = new List<PropertyObject>();
            // The single object string is wrapped in brackets to form a one-element array; roots
            // holds only the top-level objects, while loaded gets every object made, so the table
            // and its leg make 2.
            var roots = PropertyObject.InstantiateFromJArray(JArray.Parse("[" + table.ToJsonString(0) + "]"), holder, loaded);
            Frames(1);
            var copy = roots[0];
            Assert.Equal(2, loaded.Count);
            Assert.Same(holder.transform, copy.transform.parent);
            Assert.Equal(new Vector3(1, 0, 2), copy.transform.localPosition);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), copy.transform.localRotation) < 0.01f);
            Assert.Equal(new Vector3(0.1f, 1, 0.1f), copy.transform.GetChild(0).localScale);
            // Objects rebuilt from JSON get Scene persistence.
            Assert.Equal(PersistenceLevel.Scene, ((NetworkObject)copy).persistenceLevel);
            Assert.Null(PropertyObject.FromJson("NoSuchPrefab", holder, new JObject { ["type"] = "NoSuchPrefab" }, loaded));
        }
    }
}
