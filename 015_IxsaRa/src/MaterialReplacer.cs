using System.Collections.Generic;
using UnityEngine;

// GLOD replaces shaders with its own version. This leads to assets that are not loaded in the bundles.
// With this material replacement tisk is solved.
[ExecuteInEditMode]
public class MaterialReplacer : MonoBehaviour
{
    [SerializeField]
    private List<MaterialData> materialData = new List<MaterialData>();

    Dictionary<string, Material> matDict = new Dictionary<string, Material>();

    /// <summary>
    /// On duplicate names across entries, the first entry in list order wins and later ones are
    /// only logged.
    /// </summary>
    private void FillMatDict()
    {
        // allow multiple call of this instance
        matDict.Clear();

        // connect material body string to the replacement material
        foreach (var mat in materialData)
        {
            foreach (var matName in mat.matNames)
            {
                if (matDict.ContainsKey(matName))
                    Debug.Log("mat " + matName + " already assigned");
                else
                    matDict.Add(matName, mat.material);
            }
        }
        Debug.Log("created mat dict with " + matDict.Count + " materials");
    }

    private void SortMatNameLists()
    {
        foreach (var mat in materialData)
        {
            mat.matNames.Sort(); 
        }
    }

    [ContextMenu("ReplaceMaterials")]
    private void ReplaceMaterials()
    {
        // Sorting changes the serialized name lists but not which material wins a duplicate name.
        SortMatNameLists();
        FillMatDict();

        // replace mat names with found from dictionary
        var renderers = GetComponentsInChildren<Renderer>();
        foreach (var rend in renderers)
        {
            var materials = rend.sharedMaterials;
            for (int mi = 0; mi < rend.sharedMaterials.Length; mi++)
            {
                var oldMatName = rend.sharedMaterials[mi].name;

                // for editor
                oldMatName = oldMatName.Replace(" (Instance)", "");

                // assign new material if found
                if (matDict.ContainsKey(oldMatName))
                {
                    materials[mi] = matDict[oldMatName]; // do not create new items, only use reference
                }
                else
                    Debug.Log("not replacement mat for " + oldMatName + " found");
            }
            // write back materials
            rend.sharedMaterials = materials;
        }
    }
}
