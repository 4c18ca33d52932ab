using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Queues actions for async execution to avoid deadlocks when calling into IxsaRa's synchronous APIs.
/// IxsaRa's APIs are synchronous code wrapped in async Tasks, which can cause deadlocks when called
/// from within event callbacks (e.g., OnDestroy, network events). This queue runs the calls one after another.
/// </summary>
public class AsyncActionQueue : MonoBehaviour
{
    /// <summary>
    /// Created lazily on first access and kept across scene loads.
    /// </summary>
    private static AsyncActionQueue _instance;
    
    public static AsyncActionQueue Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("AsyncActionQueue");
                _instance = go.AddComponent<AsyncActionQueue>();
                DontDestroyOnLoad(go);
            }
            return _instance;
        }
    }
    
    private Queue<Func<Task>> actionQueue = new Queue<Func<Task>>();
    private bool isProcessing = false;
    
    /// <summary>
    /// Actions run strictly in enqueue order; a new one waits for all earlier ones to finish.
    /// </summary>
    public void Enqueue(Func<Task> action)
    {
        actionQueue.Enqueue(action);
        if (!isProcessing)
        {
            // Fire and forget; errors inside actions are caught in ProcessQueue.
            _ = ProcessQueue();
        }
    }
    
    private async Task ProcessQueue()
    {
        isProcessing = true;
        
        while (actionQueue.Count > 0)
        {
            var action = actionQueue.Dequeue();
            // Null entries are skipped.
            if (action != null)
            {
                try
                {
                    await action();
                }
                catch (Exception e)
                {
                    Debug.LogError($"AsyncActionQueue: Exception in queued task - {e}");
                    Debug.LogException(e);
                }
            }
        }
        
        // Only cleared when the queue is empty, so Enqueue starts at most one loop at a time.
        isProcessing = false;
    }
}
