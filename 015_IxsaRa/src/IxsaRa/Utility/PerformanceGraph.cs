/*
 * UI Graphic that records each frame's duration with a Stopwatch and draws the recent frames as a
 * filled strip across its rect. Each frame's x step is proportional to its duration, and its
 * height is proportional to the frame time, capped at graphFrameTimeLimit. Update records the new
 * time, trims the list to what fits the width, and marks the graphic dirty so OnPopulateMesh
 * rebuilds the mesh. About every statsUpdateInterval milliseconds it raises fpsUpdateEvent and
 * maxFrameTimeUpdateEvent, which PerformanceTool displays.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;


namespace IxsaRa.Utility
{
    public class PerformanceGraph : Graphic
    {
        /// <summary>
        /// Milliseconds of history that span the full rect width.
        /// </summary>
        [SerializeField] private float graphTimeLimit = 3000.0f;
        [SerializeField] private float graphFrameTimeLimit = 50.0f; // depict 50ms = 20 fps
        /// <summary>
        /// Milliseconds between stats events. Awake clamps it to graphTimeLimit.
        /// </summary>
        [SerializeField] private float statsUpdateInterval = 200.0f;
        /// <summary>
        /// Pixels per millisecond. Awake and every resize replace it with width / graphTimeLimit,
        /// for example 300 / 3000 = 0.1.
        /// </summary>
        private float stepLengthPerMillisecond = 0.8533f;
        private long timeSinceLastStatsUpdate = 0;
        private int framesPerSecond = 0;
        private int maxFrameTime = 0;
        private List<long> frameTimes = new List<long>();
        private Stopwatch frameTimeWatch = new Stopwatch();

        public UnityEvent<int> fpsUpdateEvent = new UnityEvent<int>();
        public UnityEvent<int> maxFrameTimeUpdateEvent = new UnityEvent<int>();

        protected override void Awake()
        {
            CalcStepLength();
            if(statsUpdateInterval>graphTimeLimit)
            {
                statsUpdateInterval = graphTimeLimit;
            }

            frameTimeWatch.Start();
        }

        private void Update()
        {
            UpdateFrameTimes();
            // Forces a mesh rebuild every frame so the strip scrolls with each new frame time.
            SetAllDirty();
        }

        private void UpdateFrameTimes()
        {
            frameTimeWatch.Stop();
            // ElapsedMilliseconds truncates, so a 16.7 ms frame is stored as 16.
            long frameTime = frameTimeWatch.ElapsedMilliseconds;
            timeSinceLastStatsUpdate += frameTime;
            bool statsUpdate = false;
            if(timeSinceLastStatsUpdate>statsUpdateInterval)
            {
                statsUpdate = true;
                // Resetting to 0 instead of subtracting the interval drops any overshoot, so
                // events come slightly less often than the interval.
                timeSinceLastStatsUpdate = 0;
            }

            frameTimeWatch.Restart();
            // Newest frame goes first, so it is drawn at the left edge and older frames move
            // right.
            frameTimes.Insert(0, frameTime);

            float maxPixelWidth = rectTransform.rect.width;
            long currentMilliseconds = 0;
            int totalFrames = 0;
            for (int i = 0; i < frameTimes.Count; i++)
            {
                currentMilliseconds += frameTimes[i];
                int currentFrameTime = (int)frameTimes[i];
                if (statsUpdate)
                {
                    totalFrames++;
                    maxFrameTime = Mathf.Max(currentFrameTime, maxFrameTime);
                }

                // only count frame times from graphs that show up and forget about other frame times
                if (currentMilliseconds*stepLengthPerMillisecond > maxPixelWidth)
                {
                    // Keeps the entry that crossed the width so the strip reaches the right edge.
                    // Example: width 300, step 0.1 and 16 ms frames give 188 kept entries, since
                    // 188 × 16 × 0.1 = 300.8.
                    frameTimes.RemoveRange(i + 1, frameTimes.Count - 1 - i);
                    break;
                }
            }
            if (statsUpdate)
            {
                // Counts the kept frames over the whole graph window. For example, 180 frames over
                // 3000 ms gives 60. Until the history fills the width, the count is smaller and
                // the figure reads low.
                framesPerSecond = Mathf.FloorToInt(totalFrames * 1000.0f / graphTimeLimit);
                fpsUpdateEvent.Invoke(framesPerSecond);
                maxFrameTimeUpdateEvent.Invoke(maxFrameTime);
                // Reset so the next stats pass finds a fresh maximum over the kept frames.
                maxFrameTime = 0;
            }

        }

        private void CalcStepLength()
        {
            float width = rectTransform.rect.width;
            stepLengthPerMillisecond = width / graphTimeLimit;
        }

        protected override void OnRectTransformDimensionsChange()
        {
            CalcStepLength();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {

            // Converts the unit square into local space relative to the pivot. With pivot (0.5,
            // 0.5) and a 200×100 rect, bottomLeft becomes (-100, -50).
            Vector2 bottomLeft = Vector2.zero;
            Vector2 topRight = Vector2.zero;
            bottomLeft.x = 0;
            bottomLeft.y = 0;
            topRight.x = 1;
            topRight.y = 1;
            bottomLeft.x -= rectTransform.pivot.x;
            bottomLeft.y -= rectTransform.pivot.y;
            topRight.x -= rectTransform.pivot.x;
            topRight.y -= rectTransform.pivot.y;
            bottomLeft.x *= rectTransform.rect.width;
            bottomLeft.y *= rectTransform.rect.height;
            topRight.x *= rectTransform.rect.width;
            topRight.y *= rectTransform.rect.height;

            vh.Clear();
            UIVertex vert = UIVertex.simpleVert;
            float currentMilliseconds = 0;
            float minXValue = 10000;
            for (int i = 0; i < frameTimes.Count; i++)
            {
                long currentFrameTime = frameTimes[i];
                // calc x values
                float startX = bottomLeft.x + currentMilliseconds;
                // A 25 ms frame with a 50 ms limit gives 0.5, half height. Anything at or above
                // the limit is drawn full height.
                float heightFactor = Mathf.Min(1.0f, currentFrameTime / graphFrameTimeLimit); // dynamically adjust height to the time difference per frame

                float endY = heightFactor * rectTransform.rect.height + bottomLeft.y;
                minXValue = Mathf.Min(minXValue, startX);

                // Two vertices per frame, top then bottom, so frame k owns vertex indices 2k and
                // 2k+1.
                vert.position = new Vector2(startX, endY);
                vert.color = color;
                vh.AddVert(vert);
                vert.position = new Vector2(startX, bottomLeft.y);
                vert.color = color;
                vh.AddVert(vert);
                currentMilliseconds += currentFrameTime*stepLengthPerMillisecond;
            }

            // Joins each frame's vertex pair with the next frame's pair into a quad of two
            // triangles. The last frame has no following pair, so the break stops there, and fewer
            // than two frames draw nothing.
            for (int i = 0; i < frameTimes.Count * 2; i += 2)
            {
   

                if (i + 1 >= frameTimes.Count * 2 || i + 2 >= frameTimes.Count * 2 || i + 3 >= frameTimes.Count * 2)
                    break;

                vh.AddTriangle(i, i + 2, i + 1);
                vh.AddTriangle(i + 1, i + 3, i + 2);

            }
        }
    }
           
}
