/*
 * Shows the fps figure and maximum frame time from a PerformanceGraph in two text fields,
 * subscribing to the graph's events in Start. CloseTool destroys rootObj when it is assigned,
 * otherwise this component's own GameObject.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace IxsaRa.Utility
{
    public class PerformanceTool : MonoBehaviour
    {
        [SerializeField] TMP_Text fpsCounter;
        [SerializeField] TMP_Text maxFrameTimeText;

        [SerializeField] PerformanceGraph graph;
        [SerializeField] GameObject rootObj;



        void Start()
        {
            // graph must be assigned in the inspector. Both text fields may be left empty because
            // the handlers null-check them.
            graph.fpsUpdateEvent.AddListener(UpdateFpsCounterText);
            graph.maxFrameTimeUpdateEvent.AddListener(UpdateFrameTimeText);
        }

        public void UpdateFrameTimeText(int frameTime)
        {
            if (maxFrameTimeText == null) return;
            maxFrameTimeText.text = frameTime.ToString();
        }

        public void UpdateFpsCounterText(int fps)
        {
            if (fpsCounter == null) return;
            fpsCounter.text = fps.ToString();
        }
        public void CloseTool()
        {
            if (rootObj!=null)
            { 
                Destroy(rootObj);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        }
}
