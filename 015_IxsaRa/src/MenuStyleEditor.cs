/*
 * Edits and stores MenuStyle values for a MenuManager, both in the editor and at runtime because
 * of ExecuteInEditMode. On Awake it reads every file in path as a JSON MenuStyle, keyed by the
 * file name without its directory or ".json". It registers those styles with the manager, then
 * registers and selects the inspector's own style. The InspectorButton fields name SaveAsNew,
 * SaveAndReplace and ApplyStyle. Saving writes the style as JSON to path, and creates a MenuStyles
 * folder under the working directory when path does not exist.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using IxsaRa.OldUI;
using IxsaRa.Core;

[ExecuteInEditMode]
public class MenuStyleEditor : MonoBehaviour
{

    [SerializeField] private MenuManager manager;

    public string path = "";

    public string styleName;
    public MenuStyle style;

    Dictionary<string, MenuStyle> stylesFromFile = new Dictionary<string, MenuStyle>();

    [InspectorButton("SaveAsNew")] public bool SaveStyle;
    [InspectorButton("SaveAndReplace")] public bool SaveAndOverwriteStyle;
    [InspectorButton("ApplyStyle")] public bool ApplyStyleToUI;

    private void Awake()
    {
        LoadStylesFromFile();
        AddStylesToManager();

        ApplyStyle();
    }

    void SaveAsNew()
    {
        SaveMenuStyle(false);
    }

    void SaveAndReplace()
    {
        SaveMenuStyle(true);
    }

    void ApplyStyle()
    {
        if (manager == null) return;
        manager.AddMenuStyle(styleName, style, true);
        manager.SetMenuStyle(styleName);
    }

    void SaveMenuStyle(bool overwrite)
    {
        if (styleName == "")
        {
            Debug.Log("Set name before saving!");
            return;
        }

        if (!Directory.Exists(path))
        {
            // path is replaced with the new folder, so later saves and the next load use it.
            Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\MenuStyles");
            path = Directory.GetCurrentDirectory() + "\\MenuStyles";
        }

        string outputName = styleName;

        if (!overwrite)
        {
            int counter = 0;
            string[] fileNames = Directory.GetFiles(path);

            foreach (var xd in fileNames)
            {
                // This counts the files whose name, with the directory and ".json" removed,
                // matches styleName before the first underscore; for example, Dark.json and
                // Dark_1.json give a counter of 2.
                if (xd.Replace(path + "\\", "").Replace(".json", "").Split('_', System.StringSplitOptions.None)[0] == outputName)
                {
                    counter++;
                }
            }

            while (File.Exists(path + "\\" + outputName + (counter > 0 ? "_" + counter : "") + ".json")) counter++;

            // Because counter then rises until no file with that suffix exists, the existing
            // Dark.json and Dark_1.json lead to Dark_2.json, while no match keeps the plain name.
            if (counter > 0) outputName = outputName + "_" + counter;
        }


        string json = JsonUtility.ToJson(style);

        File.WriteAllText(path + "\\" + outputName + ".json", json);
    }

    void LoadStylesFromFile()
    {
        if (!Directory.Exists(path))
        {
            Debug.Log("Path to menu styles invalid");
            return;
        }

        string[] fileNames = Directory.GetFiles(path);

        foreach (var xd in fileNames)
        {
            string json = File.ReadAllText(xd);
            MenuStyle ms = JsonUtility.FromJson<MenuStyle>(json);
            string styleName = xd.Replace(path + "\\", "");
            styleName = styleName.Replace(".json", "");

            // Keys keep any numeric suffix, so Dark_1 is registered as its own style name.
            stylesFromFile.Add(styleName,ms);
        }
    }

    void AddStylesToManager()
    {
        if (manager == null) return;
        foreach (var item in stylesFromFile)
        {
            manager.AddMenuStyle(item.Key, item.Value, false);
        }
    }
}
