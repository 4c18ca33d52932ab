/*
 * Keeps one scene-wide instance that builds visualization objects as its children from the active
 * scene's settings. Clear destroys those children.
 */
using UnityEngine;
using Branoza;

namespace IxsaRa.Core
{
    public class VisualizationObjectManager : MonoBehaviour
    {
        public static VisualizationObjectManager instance { get; private set; }

        void Awake()
        {
            if (instance != null && instance != this)
            {
                // Only this duplicate component is removed; its GameObject stays.
                Destroy(this);
            }
            else
            {
                instance = this;
            }
        }

        public void Clear()
        {
            // Destroy takes effect at the end of the frame, so Clear followed by Init in the same
            // frame briefly leaves old and new children together.
            foreach (Transform child in transform)
            {
                Destroy(child.gameObject);
            }
        }

        // everything under VisualizationObjectManager/ will be removed on updates
        // everything under VisualizationObjects/ gets initialized here
        public void Init()
        {
            VisualizationObjectSettings visSettings = SceneManager.instance.GetActiveSceneDescription().visualizationObjectSettings;

            // if null then scene doesnt require any visualizations
            if (visSettings.visualizationObjects != null)
            {
                foreach (VisualizationObjectDescription voi in visSettings.visualizationObjects)
                {
                    // Only the "FBGSWire" type is built; any other type is logged and skipped.
                    if (voi.visualizationType == "FBGSWire")
                    {
                        FBGSVisualization.CreateFromConfiguration(voi, transform);
                    }
                    else
                    {
                        Debug.LogError("Unknown visualization type: " + voi.visualizationType);
                    }
                }
            }
        }
    }
}
