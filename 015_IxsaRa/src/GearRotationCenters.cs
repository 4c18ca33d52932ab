/*
 * Records, for each object carrying a Gear, the offset from its transform position to the center
 * of its meshToCenter bounds, and either saves those offsets or applies them back. With getInfo
 * set, Awake scans every GameObject, fills three name-keyed dictionaries with the x, y and z
 * offsets and writes them as three JSON lines to a text file. With addInfo set, it reads the lines
 * back in the same x, y, z order and assigns each offset to the matching Gear under
 * parentGameObject. ExecuteInEditMode makes Awake run in the editor too.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[ExecuteInEditMode]
public class GearRotationCenters : MonoBehaviour
{
    public GameObject parentGameObject;

    private Dictionary<string, float> gearsX = new Dictionary<string, float>();
    private Dictionary<string, float> gearsY = new Dictionary<string, float>();
    private Dictionary<string, float> gearsZ = new Dictionary<string, float>();

    private GameObject[] allGOs;

    private bool getInfo = false;
    private bool addInfo = true;

    string k;
    Vector3 v;

    void Awake()
    {
        if (getInfo)
        {
            allGOs = FindObjectsByType<GameObject>(FindObjectsSortMode.None);

            foreach (var go in allGOs)
            {
                if (go.GetComponent<Gear>())
                {
                    // Gears without a meshToCenter get a zero offset.
                    Vector3 diff = Vector3.zero;
                    if (go.GetComponent<Gear>().meshToCenter != null)
                    {
                        Bounds bounds = go.GetComponent<Gear>().meshToCenter.bounds;
                        diff = bounds.center - go.transform.position;
                    }

                    // Keys are object names, so two gears sharing a name make Add throw.
                    gearsX.Add(go.name, diff.x);
                    gearsY.Add(go.name, diff.y);
                    gearsZ.Add(go.name, diff.z);
                }
            }


            foreach (var kvp in gearsX)
            {
                Debug.Log(kvp.Key + ": " + kvp.Value.ToString());
            }

            // One JSON object per line, x then y then z; the reading branch below depends on this
            // order.
            using (FileStream fs = new FileStream("./Assets/Velbevo/Json/gears.txt", FileMode.Create, FileAccess.Write))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                var serializedX = Newtonsoft.Json.JsonConvert.SerializeObject(gearsX);
                writer.WriteLine(serializedX);
                var serializedY = Newtonsoft.Json.JsonConvert.SerializeObject(gearsY);
                writer.WriteLine(serializedY);
                var serializedZ = Newtonsoft.Json.JsonConvert.SerializeObject(gearsZ);
                writer.WriteLine(serializedZ);
            }
        }

        if (addInfo)
        {
            using (FileStream fs = new FileStream("./Assets/Velbevo/Json/gears.txt", FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(fs))
            {
                var read = reader.ReadLine();
                gearsX = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, float>>(read);

                read = reader.ReadLine();
                gearsY = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, float>>(read);

                read = reader.ReadLine();
                gearsZ = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, float>>(read);
            }

            foreach(var kvp in gearsX)
            {
                // The y and z lookups assume all three dictionaries hold the same names, as the
                // writer produces them.
                Vector3 newPos = new Vector3(kvp.Value, gearsY[kvp.Key], gearsZ[kvp.Key]);
                // Names are searched only under parentGameObject; a name with no match, or a match
                // without a Gear, is skipped.
                GameObject go = IxsaRa.Utility.Utility.FindRecursive(parentGameObject, kvp.Key);
                if(go && go.GetComponent<Gear>() != null)
                {
                    go.GetComponent<Gear>().centerPointPrefabCreatingPosition = newPos;
                }
            }

            Debug.Log("new Gear info added");
        }
    }

    // Update is called once per frame
    void Update()
    {

    }
}
