using System.Collections.Generic;
using UnityEngine;

namespace LayerControl
{
    /// <summary>
    /// Singleton controller for additive loading progress management.
    /// Handles multiple simultaneous loading processes and aggregates their progress.
    /// </summary>
    public class LoadingProgressAccumulator : SingletonController<LoadingProgressAccumulator>
    {
        /// <summary>
        /// Represents a loading process being tracked
        /// </summary>
        private class LoadingProcess
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public float Weight { get; set; }
            public float Progress { get; set; }
        }

        // Process tracking
        private Dictionary<int, LoadingProcess> processes = new Dictionary<int, LoadingProcess>();
        private int nextProcessId = 1;
        
        // Progress calculation
        private float lastUiUpdateTime;
        private float lastStepUpdateTime;
        /// <summary>
        /// The UI and event are refreshed at most about every 0.067 seconds, so the final value of
        /// a burst of updates may not be shown.
        /// </summary>
        private const float UI_UPDATE_INTERVAL = 1f / 15f; // 15 Hz
        /// <summary>
        /// An interval of 0 means the step text is refreshed on every progress update.
        /// </summary>
        private const float STEP_UPDATE_INTERVAL = 0f;

        // Close delay: after last process completes, wait before closing
        private const float CLOSE_DELAY = 0.2f;
        private float closeScheduledTime;
        /// <summary>
        /// closeScheduled keeps IsLoading true during the close delay, so a new process in that
        /// window reuses the open panel.
        /// </summary>
        private bool closeScheduled;
        
        // Residue weight preservation - keeps completed process weight in denominator
        private float residueWeight;
        
        // Expected weight for totals not yet registered
        private float expectedWeight;
        
        // Current step text tracking
        private string currentStepText = "";

        /// <summary>
        /// Current aggregated progress (0.0 to 1.0)
        /// </summary>
        public float TotalProgress { get; private set; } = 0f;
        
        /// <summary>
        /// Number of currently active loading processes (excludes close-delay residue)
        /// </summary>
        public int ActiveProcessCount => processes.Count;
        
        /// <summary>
        /// Whether any loading is currently in progress
        /// </summary>
        public bool IsLoading => processes.Count > 0 || closeScheduled;

        /// <summary>
        /// Expected weight for batches not yet registered (e.g. total known upfront)
        /// </summary>
        public float ExpectedWeight => expectedWeight;
        
        /// <summary>
        /// Event fired when aggregated progress changes
        /// </summary>
        public event System.Action<float> OnProgressChanged;
        
        /// <summary>
        /// Event fired when loading starts
        /// </summary>
        public event System.Action OnLoadingStarted;
        
        /// <summary>
        /// Event fired when loading completes
        /// </summary>
        public event System.Action OnLoadingCompleted;

        protected override void OnAwake()
        {
            // Initialize singleton - no specific UI setup needed
        }

        /// <summary>
        /// Set the expected total weight for batches not yet registered.
        /// Negative values are clamped to zero.
        /// </summary>
        public void SetExpectedWeight(float weight)
        {
            // Expected weight is only in the denominator, so progress stays below 1 until that
            // weight is registered.
            expectedWeight = Mathf.Max(0f, weight);
            UpdateTotalProgress();
        }
        
        /// <summary>
        /// Registers a new loading process
        /// </summary>
        /// <param name="processName">Display name of the process</param>
        /// <param name="weight">Weight relative to other processes (must be > 0)</param>
        /// <returns>Process ID for updates</returns>
        public int RegisterProcess(string processName, float weight = 1f)
        {
            if (weight <= 0f)
            {
                Debug.LogWarning($"[LoadingProgressAccumulator] Invalid weight {weight} for process '{processName}'. Using 1.0f.");
                weight = 1f;
            }

            int processId = nextProcessId++;
            
            var process = new LoadingProcess
            {
                Id = processId,
                Name = processName,
                Weight = weight,
                Progress = 0f
            };

            // This is read before inserting, because the new process would otherwise make the
            // collection look non-empty.
            bool wasEmpty = processes.Count == 0 && !closeScheduled;
            processes[processId] = process;

            // Decrement expected weight — this portion is now tracked as an active process
            expectedWeight = Mathf.Max(0f, expectedWeight - weight);

            // If we're in close delay and a new process registers, cancel the close
            if (closeScheduled)
            {
                closeScheduled = false;
            }

            // Always (re)start loading — first process or mid-session activation
            if (wasEmpty && !closeScheduled)
            {
                residueWeight = 0f;
                currentStepText = processName;
                StartLoading();
            }
            
            // Sending progress 0 through UpdateProgress pushes the new step name and the
            // recalculated total to the panel.
            UpdateProgress(processId, 0f);
            return processId;
        }
        
        /// <summary>
        /// Updates the progress of a loading process
        /// </summary>
        /// <param name="processId">Process ID returned from RegisterProcess</param>
        /// <param name="progress">Progress value between 0.0 and 1.0</param>
        public void UpdateProgress(int processId, float progress)
        {
            if (!processes.TryGetValue(processId, out var process))
            {
                Debug.LogWarning($"[LoadingProgressAccumulator] Process ID {processId} not found.");
                return;
            }
            
            // Clamp progress to valid range
            progress = Mathf.Clamp01(progress);
            process.Progress = progress;
            
            // Check for step update (rate-limited)
            float currentTime = Time.unscaledTime;
            if (currentTime - lastStepUpdateTime >= STEP_UPDATE_INTERVAL)
            {
                currentStepText = process.Name; // Track current step
                lastStepUpdateTime = currentTime;
                
                // Update UI through LoadingScreenController
                var loadingController = SingletonController<LoadingScreenController>.Instance;
                loadingController?.UpdateLoading(step: currentStepText);
            }
            
            UpdateTotalProgress();
        }
        
        /// <summary>
        /// Marks a process as complete with guaranteed 100% progress
        /// </summary>
        /// <param name="processId">Process ID to complete</param>
        public void CompleteProcess(int processId)
        {
            if (!processes.TryGetValue(processId, out var process))
            {
                Debug.LogWarning($"[LoadingProgressAccumulator] Process ID {processId} not found.");
                return;
            }
            
            // The total is recalculated at 100% before removal, so the rate-limited UI may show
            // the finished state before the process is moved to residue.
            process.Progress = 1f;
            UpdateTotalProgress();
            
            // Preserve weight as residue so completed portion stays in denominator
            residueWeight += process.Weight;
            processes.Remove(processId);

            if (processes.Count == 0)
            {
                // Expected weight still outstanding is dropped, otherwise the final total would
                // stay below 1 while waiting to close.
                expectedWeight = 0f;
                ScheduleClose();
            }
            else
            {
                UpdateTotalProgress();
            }
        }
        
        /// <summary>
        /// Calculates and updates the weighted total progress
        /// </summary>
        private void UpdateTotalProgress()
        {
            // The total reaches 1 only when all remaining weight is residue and there is no
            // expected weight, for example residue 4 and expected 0 gives 4 / 4.
            if (processes.Count == 0 && residueWeight == 0f)
            {
                TotalProgress = 0f;
                return;
            }
            
            // Weighted progress: residue (completed) + active processes
            float totalWeightedProgress = residueWeight;
            float totalWeight = residueWeight + expectedWeight;
            foreach (var process in processes.Values)
            {
                totalWeightedProgress += process.Progress * process.Weight;
                totalWeight += process.Weight;
            }
            
            TotalProgress = totalWeight > 0f ? totalWeightedProgress / totalWeight : 0f;
            
            // Check for UI update (rate-limited)
            float currentTime = Time.unscaledTime;
            if (currentTime - lastUiUpdateTime >= UI_UPDATE_INTERVAL)
            {
                lastUiUpdateTime = currentTime;
                
                // Update UI through LoadingScreenController
                var loadingController = SingletonController<LoadingScreenController>.Instance;
                // The tracker pushes values to the panel directly and also raises the event, so
                // subscribers must not also forward them to the panel.
                loadingController?.UpdateLoading(progress01: TotalProgress);
                
                // Fire progress event
                OnProgressChanged?.Invoke(TotalProgress);
            }
        }

        /// <summary>
        /// Starts the loading UI
        /// </summary>
        private void StartLoading()
        {
            var loadingController = SingletonController<LoadingScreenController>.Instance;
            // Content is hidden only when a loading panel controller exists, so content is never
            // hidden without a loading screen shown in its place.
            if (loadingController != null)
            {
                // Hide content if ContentLayerController exists
                if (SingletonController<ContentLayerController>.HasInstance)
                {
                    SingletonController<ContentLayerController>.Instance.HideContent();
                }
                
                loadingController.ShowLoadingPanel("Loading", currentStepText, TotalProgress);
            }
            
            OnLoadingStarted?.Invoke();
        }
        
        /// <summary>
        /// Schedules the loading UI to close after a short delay.
        /// If a new process registers during the delay, the close is cancelled.
        /// </summary>
        private void ScheduleClose()
        {
            closeScheduled = true;
            closeScheduledTime = Time.unscaledTime + CLOSE_DELAY;
        }
        
        private void Update()
        {
            // A close is checked once per frame, so the actual delay is at least CLOSE_DELAY,
            // rounded up to the next frame.
            if (closeScheduled && Time.unscaledTime >= closeScheduledTime)
            {
                // This re-checks for a process registered during the delay, so a closing screen is
                // not hidden while loading continues.
                if (processes.Count == 0)
                {
                    StopLoading();
                }
                closeScheduled = false;
            }
        }

        /// <summary>
        /// Stops the loading UI
        /// </summary>
        private void StopLoading()
        {
            // All totals are reset here, so the next session starts from 0 rather than from
            // earlier residue.
            TotalProgress = 0f;
            currentStepText = "";
            closeScheduled = false;
            residueWeight = 0f;
            expectedWeight = 0f;
            
            var loadingController = SingletonController<LoadingScreenController>.Instance;
            if (loadingController != null)
            {
                loadingController.HideLoadingPanel();
                
                // Show content if ContentLayerController exists
                if (SingletonController<ContentLayerController>.HasInstance)
                {
                    SingletonController<ContentLayerController>.Instance.ShowContent();
                }
            }

            OnLoadingCompleted?.Invoke();
        }
    }
}
