/*
 * Tests two rules that run without a room or backend: where a dragged content frame is re-parented
 * when dropped, and how the material replacer maps a renderer's materials to replacements by name.
 * Each test builds a small hierarchy with Node, fills private fields with Set where needed, calls
 * the component directly and asserts on transforms or materials.
 */
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Rules of the content frame's parent search and of the material replacer (no room).</summary>
    [Collection("Engine")]
    public class AnnotationRuleTests : UiScene
    {
        [Fact]
        public void DraggedContentFrameHangsUnderTheNearestFixtureThatIsNoUiPanel()
        {
            GameObject table = Node("Table");
            table.AddComponent<Fixture>();
            GameObject leg = Node("Leg", table.transform);
            GameObject panel = Node("InfoPanel", leg.transform);
            // InfoPanel also carries a Fixture, but it is on the UI layer. Leg has no Fixture at
            // all. So the search from Button must skip both and end at Table.
            panel.layer = LayerMask.NameToLayer("UI");
            panel.AddComponent<Fixture>();
            GameObject button = Node("Button", panel.transform);

            GameObject go = Node("ContentFrame");
            // The object stays inactive while components are added and titleText and bodyText are
            // filled. When it is activated on the next step, the components' start-up already
            // finds these fields set.
            go.SetActive(false);
            var drag = go.AddComponent<IxsaRaSurfaceDraggingInteractable>();
            var frame = Offline(go.AddComponent<UIContentFrame>());
            frame.titleText = Node("Title", go.transform).AddComponent<TextMeshProUGUI>();
            frame.bodyText = Node("Body", go.transform);
            go.SetActive(true);
            Frames(2);

            drag.intersectedGameObject.Invoke(button); // dropped on a UI panel that sits on the table
            Assert.Equal("Table", frame.GetParentGameObject());
            // The frame does not hang directly under the fixture. It sits in an intermediate
            // ScaleCompensation node, and that node's parent is the table.
            Assert.Equal("ScaleCompensation", go.transform.parent.name);
            Assert.Same(table.transform, go.transform.parent.parent);

            // The frame keeps its ScaleCompensation node, because go.transform.parent is still
            // used below. Only that node loses its parent.
            drag.intersectedGameObject.Invoke(null); // dropped into the open: detached
            Assert.Equal("", frame.GetParentGameObject());
            Assert.Null(go.transform.parent.parent);
        }

        [Fact]
        public void MaterialReplacerSwapsMaterialsByNameAndTheFirstEntryWinsADuplicateName()
        {
            Material Named(string name) => new Material(Shader.Find("Standard")) { name = name };
            GameObject root = Node("Model");
            var replacer = root.AddComponent<MaterialReplacer>();
            Material steel = Named("GLoD_Steel"), steel2 = Named("GLoD_Steel2"), glass = Named("GLoD_Glass");
            // The name "Steel" appears in both the first and the second entry; the test expects
            // the first entry to be used.
            Set(replacer, "materialData", new List<MaterialData>
            {
                new MaterialData { material = steel, matNames = new List<string> { "Steel", "Iron" } },
                new MaterialData { material = steel2, matNames = new List<string> { "Steel" } },
                new MaterialData { material = glass, matNames = new List<string> { "Glass" } },
            });
            var body = Node("Body", root.transform).AddComponent<MeshRenderer>();
            // "Steel (Instance)" is expected to match the "Steel" entry, so the " (Instance)"
            // suffix must not block the match. "Paint" has no entry at all.
            body.sharedMaterials = new[] { Named("Steel (Instance)"), Named("Glass"), Named("Paint") };

            // ReplaceMaterials is invoked by name through Call rather than as a direct method
            // call.
            replacer.Call("ReplaceMaterials");
            Material[] result = body.sharedMaterials;
            Assert.Same(steel, result[0]);
            Assert.Same(glass, result[1]);
            Assert.Equal("Paint", result[2].name); // no entry: kept
        }
    }
}
