/*
 * Chooses, each frame, which nodes of every registered multiresolution mesh object are drawn, and
 * can also preload every node on request. While running, Update refreshes each object's cache,
 * game objects and traversal camera, then runs traversal. Traversal seeds one shared heap, ordered
 * by error, with the visible roots of all objects, expands nodes from the largest error down, and
 * queues at most one missing node for loading. The triangle count then steers
 * cfg.nonLinearErrorBase toward a budget for the next frame. PerformCaching instead walks the node
 * ids of all objects, releasing loaded nodes at once. Three array-backed binary heaps follow.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


namespace Galdatec.RalbeTorNexus
{
    /// <summary>
    /// This class determines which nodes will be rendered in the future frame.
    /// </summary>
    public class RalbeTorNexusObjectsTraverser : MonoBehaviour
    {
        #region PUBLIC VARIABLES
        /// <summary>
        /// True when the last traversal recorded no empty node to request.
        /// </summary>
        public bool isRefined;
        /// <summary>
        /// Sum of GetNumPending over all objects, taken at the start of the last traversal and
        /// compared with cfg.maxRequests to throttle new requests.
        /// </summary>
        public int loading;
        /// <summary>
        /// Reset to zero each traversal, then accumulated through ref by expandNodeFromTraverser,
        /// together with totalBytesSelectedTraverser.
        /// </summary>
        public uint primitiveSizeTraverser;
        public ulong totalBytesSelectedTraverser;
        /// <summary>
        /// Passed by ref to each object's cache update, then recomputed at the end of traversal as
        /// the summed memory use of all caches.
        /// </summary>
        public ulong totalBytesUsedTraverser;
        /// <summary>
        /// Triangles drawn in the last traversal; the input of the error-base controller.
        /// </summary>
        public int totalTrianglesRendered;
        /// <summary>
        /// Traversal both reads these settings and writes nonLinearErrorBase back into them, so
        /// anything holding the same instance sees the adjusted value.
        /// </summary>
        public RalbeTorNexusLoadBalancingConfig cfg;
        /// <summary>
        /// Loader whose cleanUpGPUIntervalSec is overridden for the duration of PerformCaching.
        /// </summary>
        public RalbeTorNexusObjectLoader nol;
        #endregion
        
        
        #region PRIVATE VARIABLES
        /// <summary>
        /// Gates Update and makes CacheAllModels refuse; OnEnable resets it, so a re-enabled
        /// component stays idle until SetRunning(true).
        /// </summary>
        private bool isRunning;
        private List<RalbeTorNexusObject> nos = new List<RalbeTorNexusObject>();
        /// <summary>
        /// Set before a traversal starts and cleared at its end, so Update never starts a second
        /// one on top of it.
        /// </summary>
        private bool inTraversalAndRenderNodes;
        /// <summary>
        /// Sum of nodesCount over all added objects; the capacity the shared visit queue must have.
        /// </summary>
        private uint totalNodesCount;
        /// <summary>
        /// Reused across frames and rebuilt only when its capacity is too small.
        /// </summary>
        private RalbeTorPriorityQueueMulti visitQueue;
        /// <summary>
        /// Hysteresis flag of the error-base controller: true once it has started lowering the
        /// base, so lowering continues while under budget.
        /// </summary>
        private bool inDec;
        /// <summary>
        /// Holds the loader's interval while PerformCaching runs, so it can be restored afterwards.
        /// </summary>
        private float originalCleanUpGPUIntervalSec;
        #endregion
        
        
        #region CONFIGURATION
        // Use this for initialization
        void OnEnable ()
        {
            isRunning = false;
        }
        
        // Use this for destruction
        void OnDisable ()
        {
        }
        #endregion
        
        
        #region PUBLIC API METHODS
        public void SetLoadBalancingConfigConfig(RalbeTorNexusLoadBalancingConfig c)
        {
            cfg = c;
        }
        
        public void SetRunning(bool onOff)
        {
            isRunning = onOff;
        }

        /// <summary>
        /// Adds the object's node count to the queue capacity. The return value is the new count,
        /// so the first object gets 1, while traversal uses the zero-based list position as
        /// objectId.
        /// </summary>
        public int AddRalbeTorNexusObject(RalbeTorNexusObject n)
        {
            totalNodesCount += n.nexusMesh.nodesCount;
            nos.Add(n);
            return nos.Count;
        }
        
        public int GetCurrentNumNexusObjects()
        {
            return nos.Count;
        }
        #endregion
        
        
        #region MAIN RENDERING UPDATE LOOP
        /// <summary>
        /// Each cache update gets the byte limit and the shared running total by ref, so an object
        /// can read and change what earlier objects left there.
        /// </summary>
        void updateCaches()
        {
            foreach (RalbeTorNexusObject n in nos)
            {
                n.updateCacheFromTraverser(
                    cfg.maxCacheSizeByte, 
                    ref totalBytesUsedTraverser
                );
            }
        }
        
        void configureGameObjects()
        {
            foreach (var nexus in nos)
            {
                nexus.configureGameObjectsNew();
            }
        }
        
        /// <summary>
        /// Only objects that want traversal get a camera update; the same flag decides whether
        /// their roots enter the queue.
        /// </summary>
        void updateTraversalCameras()
        {
            foreach (var nexus in nos)
            {
                if (nexus.wantsToBeTraversed)
                {
                    nexus.updateTraversalCamera();
                }
            }
        }

        IEnumerator traversalAndRenderNodes ()
        {
            StartCoroutine(traversal());
            yield return null;
        }
        
        /// <summary>
        /// All work runs before the single final yield, so the body completes inside the
        /// StartCoroutine call that starts it.
        /// </summary>
        IEnumerator traversal ()
          {
              // The queue is sized by totalNodesCount at creation and rebuilt when objects added
              // later raise the count past its capacity.
              if (visitQueue == null || visitQueue.error.Length < totalNodesCount) // Null after entering play mode as we do not
                                      // serialize the visit queue.
              {
                  visitQueue = new RalbeTorPriorityQueueMulti(totalNodesCount);
              }
              else
              {
                  // Resetting size is enough, because push overwrites slots starting from index 0.
                  visitQueue.size = 0;
              }
              
              int numPending = 0;

              int objectId = 0;
              foreach (var nexus in nos)
              {
                  numPending += nexus.GetNumPending();
              
                  // Per-object frame state: selected and visited become fresh zero-filled arrays,
                  // and the error target is reloaded from targetError.
                  nexus.nodesToBeRendered.Clear();
                  uint nodesCount = nexus.nexusMesh.nodesCount;
                  nexus.nexusMesh.selected = new byte[nodesCount];
                  nexus.visited = new byte[nodesCount];
                  nexus.currentError = nexus.targetError;
                  nexus.rootsVisible = 0;
                  
                  if (nexus.wantsToBeTraversed)
                  {
                      for (uint rootIdx = 0; rootIdx < nexus.nexusMesh.nroots; rootIdx++)
                      {
                          // Spheres take 5 floats per node; the first three floats and, as fourth
                          // argument, the float at offset + cfg.visibilityRadiusVersion go to the
                          // visibility test. Root 2 starts at index 10.
                          float[] rootSphere = nexus.nexusMesh.nspheres;
                          uint offset = rootIdx * 5;
                          // debugInsertAllRoots bypasses the visibility test, so every root is
                          // queued.
                          if (nexus.debugInsertAllRoots || nexus.isVisibleNew(rootSphere[offset],
                                  rootSphere[offset + 1], rootSphere[offset + 2], rootSphere[offset + cfg.visibilityRadiusVersion]))
                          {
                              nexus.insertNodeFromTraverser(rootIdx, objectId,
                                  ref visitQueue, cfg.rootErrorScale);
                              nexus.rootsVisible++;
                          }
                      }
                  }
                  // Incremented for every object, traversed or not, so objectId equals the
                  // object's index in nos, which is how popped payloads find their object.
                  objectId++;
              }

              loading = numPending;
              float worstGood = 0;
              int requestNode = -1;
              int requestNodeObject = -1;
              
              primitiveSizeTraverser = (uint)0; // This is what will actually be rendered.
              totalBytesSelectedTraverser = (ulong)0; // This is how much data we need.
              
              while (visitQueue.size > 0)
              {
                  // The key is read before pop, because pop moves the last element into slot 0.
                  float error = visitQueue.error[0];
                  RalbeTorPriorityQueueMulti.PayLoad payload = visitQueue.pop();
                  int nodeIdx = payload.nodeId;
                  RalbeTorNexusObject nexus = nos[payload.objectId];
              
                  // Records the empty node with the highest error seen so far as the one to
                  // request; since worstGood starts at 0, an error of 0 or less is never recorded.
                  // An empty node not beating worstGood, or any node when requestNodes is false,
                  // falls through to expandNodeFromTraverser.
                  if (nexus.requestNodes && nexus.nexusMesh.status[nodeIdx] == RalbeTorNexusMesh.RalbeTorNexusNodeStatus.NNS_EMPTY && error > worstGood)
                  {
                      worstGood = error;
                      requestNode = nodeIdx;
                      requestNodeObject = payload.objectId;
                  }
                  else if (nexus.expandNodeFromTraverser((uint)nodeIdx, error, cfg.maxCacheSizeByte, cfg.traversalInfluencedTriangleBudget, ref primitiveSizeTraverser, ref totalBytesSelectedTraverser))
                  {
                      // Accepted nodes are marked, keep the error they were popped with, and push
                      // their children into the same shared queue, so refinement proceeds across
                      // all objects in one global error order.
                      nexus.nexusMesh.selected[nodeIdx] = 1;
                      nexus.nexusMesh.errors[nodeIdx] = error;
                      if (nexus.wantsToBeRendered) nexus.nodesToBeRendered.Add((uint)nodeIdx);
                      nexus.insertChildrenFromTraverser((uint)nodeIdx, payload.objectId, ref visitQueue, 
                          cfg.visibilityRadiusVersion /* decides if correct or overestimated */);
                  }
              }
              
              // At most one request per traversal. With cfg.maxRequests = 4, a request is added
              // while loading is 0 to 3 and skipped at 4; a value of 0 or less removes the limit.
              if (requestNode != -1 && (loading <= cfg.maxRequests-1 || cfg.maxRequests <= 0))
              {
                  nos[requestNodeObject].nexusCache.candidates.Add(
                      new RalbeTorNexusCache.Candidate((uint)requestNode, worstGood));
              }
              
              // A missing node that was found but held back by the request limit still leaves
              // isRefined false.
              isRefined = requestNode == -1;
              
              totalTrianglesRendered = 0;
              totalBytesUsedTraverser = (ulong)0;
              foreach (var nexus in nos)
              {
                  totalTrianglesRendered += nexus.renderNodesFromTraverser();
                  totalBytesUsedTraverser += nexus.nexusCache.CalcMemoryUsageHashSet();
                  // Each object receives the base before the controller below adjusts it, so an
                  // adjustment takes effect on the next traversal.
                  nexus.nonLinearErrorBase = cfg.nonLinearErrorBase;
              }
              

              // Example with a budget of 1,000,000 and decThresholdMultiplier 0.8: 1,100,000
              // triangles raise the base by nonLinearErrorBaseInc up to the maximum; 700,000
              // starts lowering it by nonLinearErrorBaseDec, never below 1; 900,000 changes
              // nothing unless lowering is already under way, in which case lowering continues.
              if (cfg.errorInfluencedTriangleBudget > 0f)
              {
                  if (totalTrianglesRendered > cfg.errorInfluencedTriangleBudget)
                  {
                      // close traversal error as we still render above the triangle budget
                      cfg.nonLinearErrorBase *= cfg.nonLinearErrorBaseInc;
                      if(cfg.nonLinearErrorBase > cfg.nonLinearErrorBaseMax)
                          cfg.nonLinearErrorBase = cfg.nonLinearErrorBaseMax;
                      
                      inDec = false;
                  }
                  else
                  {
                      if (cfg.nonLinearErrorBase > 1.0f &&
                          (inDec || (totalTrianglesRendered < (uint)(cfg.decThresholdMultiplier *
                                                                     cfg.errorInfluencedTriangleBudget))))
                      {
                          // Close traversal error as we are close to or below the traversal budget
                          cfg.nonLinearErrorBase *= cfg.nonLinearErrorBaseDec;
                          if(cfg.nonLinearErrorBase < 1.0f)
                              cfg.nonLinearErrorBase = 1.0f;
                          
                          inDec = true;
                      }
                  }
              }
              else
              {
                  // With no budget set, the base is pinned to 1.
                  cfg.nonLinearErrorBase = 1.0f;
              }
              
              if (cfg.debugVerbose == 1)
              {
                  // Integer division reports whole mebibytes, rounded down.
                  Debug.Log("updateCaches() totalBytesUsedTraverser " +
                            (totalBytesUsedTraverser / 1024 / 1024).ToString() + " of " +
                            (cfg.maxCacheSizeByte / 1024 / 1024).ToString());
              }

              // Cleared before the final yield, so the next Update may start a new traversal.
              inTraversalAndRenderNodes = false;

              yield return null;
        }
        #endregion
        
    
        #region INITIAL CACHING COROUTINE
        // Function to start caching in all nexus objects
        public void CacheAllModels(int maxParallelRequestingPerNexusObject, System.Action<bool> callback, System.Action<float> progress = null)
        {
            // While per-frame rendering is running, the request is refused at once through
            // callback(false).
            if (isRunning == false)
                StartCoroutine(PerformCaching(maxParallelRequestingPerNexusObject, callback, progress));
            else
                callback(false);
        }
    
        // The IEnumerator that starts and calls when the caching of the nexus objects is completed
        IEnumerator PerformCaching(
            int maxParallelRequestingPerNexusObject, 
            System.Action<bool> callback, 
            System.Action<float> progress, 
            float cleanUpGPUIntervalSec = 1.0f)
        {
            // The public entry point passes no interval, so 1 second is used here until the loop
            // ends and the saved value is restored.
            originalCleanUpGPUIntervalSec = nol.cleanUpGPUIntervalSec;
            nol.cleanUpGPUIntervalSec = cleanUpGPUIntervalSec;
            
            ulong totalNodesRequested = 0;
            ulong totalNodesToRequest = 0;
            foreach (var n in nos)
            {
                // Every object restarts its walk at node 0; the progress denominator counts all
                // nodes of all objects.
                n.currentNodeId = 0;
                totalNodesToRequest += n.nexusMesh.nodesCount;
            }
            
            while (true)
            {
                bool hasReachedMaxRequests = false;
                bool isUpdateProgress = false;
                // The walk ends after a round in which no object still had a node before its sink.
                bool isLast = true; // Check if all nodes in all nexus objects have been requested
                foreach (var n in nos)
                {
                    // An object that reaches its sink id stops advancing there, because requesting
                    // and incrementing both require currentNodeId != sink; later ids are never
                    // requested.
                    if (n.currentNodeId < n.nexusMesh.nodesCount) // If there are still more nodes to request
                    {
                        if (n.currentNodeId != n.nexusMesh.sink) // If this is not the last node
                        {
                            isLast = false;
                        }
                        // One node per object per round, and only while its cache has fewer
                        // pending requests than the limit. With a limit of zero or less, no
                        // request is made and the loop ends only once every object is at its sink
                        // or past its last node.
                        if (n.nexusCache.pending < maxParallelRequestingPerNexusObject && 
                            n.currentNodeId != n.nexusMesh.sink)
                        {
                            n.nexusCache.requestNode(new RalbeTorNexusCache.Candidate(n.currentNodeId, 0.0f), false);
                            totalNodesRequested++;
                    
                            // Free the node right after it has been requested so that they don't persist in memory
                            foreach(uint nodeInMemory in n.nexusCache.nodesInMemory)
                            {
                                n.nexusCache.nodes[(int)nodeInMemory].freeCPU();
                                n.nexusCache.nodes[(int)nodeInMemory].freeGPU();
                                
                                hasReachedMaxRequests = true;
                            }

                            n.currentNodeId++;
                            isUpdateProgress = true;
                        }
                    }
                }
                
                // Reports requested over total, so 250 of 1000 nodes gives 0.25. Rounds without a
                // request skip it, which also avoids dividing by zero when there are no objects.
                if(isUpdateProgress)
                    progress?.Invoke((float)((double)totalNodesRequested / (double)totalNodesToRequest));
                
                if (hasReachedMaxRequests)
                    nol.TriggerCleanUpGpu();

                // If all nodes in all nexus objects have been requested
                if (isLast)
                {
                    // Cleanup once more in case some nodes were requested in late frames
                    foreach (var n in nos) 
                    {
                        foreach(uint nodeInMemory in n.nexusCache.nodesInMemory)
                        {
                            n.nexusCache.nodes[(int)nodeInMemory].freeCPU();
                            n.nexusCache.nodes[(int)nodeInMemory].freeGPU();
                        }
                    }
                    // Lets Unity release assets left unreferenced after the frees above.
                    Resources.UnloadUnusedAssets();
            
                    // end
                    break;
                }
            
                // Waits 5 ms between rounds so pending requests can complete and the per-object
                // limit frees up.
                yield return new WaitForSeconds(0.005f); 
            }
            
            nol.cleanUpGPUIntervalSec = originalCleanUpGPUIntervalSec;

            // Reached only after the final release pass and the restored interval.
            callback(true);
            yield return null;
        }
        #endregion


        #region UPDATE
        // Update is called once per frame
        void Update ()
        {
            if (isRunning == false) return;

            if (inTraversalAndRenderNodes == false)
            {
                // Caches, game objects and cameras are refreshed before the traversal of the same
                // frame starts.
                updateCaches();
                configureGameObjects();
                updateTraversalCameras();

                inTraversalAndRenderNodes = true;
                StartCoroutine(traversal());
            }
        }
    }
    #endregion
    
    
    #region HELPER CLASSES
    /// <summary>
    /// Priority queue
    /// </summary>
    public class RalbeTorPriorityQueue {
      
        /// <summary>
        /// Binary max-heap on error, kept in two parallel fixed-size arrays, with the largest error
        /// at index 0.
        /// </summary>
        public float[] error;
        private int[] data;
        public uint size;
  
        public RalbeTorPriorityQueue (uint max_length) {
            error = new float[max_length];
            data = new int[max_length];
            size = 0;
        }
  
        /// <summary>
        /// Writes the new element at index size, bubbles it up, then grows size; capacity is fixed,
        /// so pushing beyond max_length throws IndexOutOfRangeException.
        /// </summary>
        public void push (int data, float error)
        {
            this.data[size] = data;
            this.error[size] = error;
            this.bubbleUp(size);
            size++;
        }
       
        /// <summary>
        /// Callers must make sure size is above zero, as traversal does in its loop condition. The
        /// last element replaces the root and sinks down.
        /// </summary>
        public int pop ()
        {
            int res = data[0];
            size--;
            
            if (size > 0)
            {
                data[0] = data[size];
                error[0] = error[size];
                sinkDown(0);
            }
            return res;
        }
  
        private void bubbleUp (uint n)
        {
            int data = this.data[n];
            float error = this.error[n];
       
            while (n > 0)
            {
                // ((n+1)>>1)-1 equals (n-1)/2, so n = 3 and n = 4 both have parent 1. The loop
                // stops only when the parent is strictly larger, so equal errors still rise.
                uint parentN = ((n + 1) >> 1) - 1;
                float parent = this.error[parentN];
                if (parent > error)
                    break;
                
                this.data[n] = this.data[parentN];
                this.error[n] = parent;
                this.data[parentN] = data;
                this.error[parentN] = error;
                n = parentN;
            }
        }
       
        private void sinkDown (uint n)
        {
            int data = this.data[n];
            float error = this.error[n];
       
            while (true)
            {
                // Children of n are 2n+1 and 2n+2, so node 0 has 1 and 2. The larger qualifying
                // child is swapped in: the second child is compared with the first only when the
                // first already exceeds the moving error.
                uint child2N = (n + 1) << 1;
                uint child1N = child2N - 1;
                int swapN = -1;
                if (child1N < size && this.error[child1N] > error)
                {
                    swapN = (int) child1N;
                }
                if (child2N < size && this.error[child2N] > (swapN == -1 ? error : this.error[child1N])) 
                {
                    swapN = (int) child2N;
                }
                if (swapN == -1)
                    break;
                
                this.data[n] = this.data[swapN];
                this.error[n] = this.error[swapN];
                this.data[swapN] = data;
                this.error[swapN] = error;
                n = (uint) swapN;
            }
        }
    }

    /// <summary>
    /// Priority queue that handles work across multiple objects
    /// </summary>
    public class RalbeTorPriorityQueueMulti {
      
        /// <summary>
        /// The same max-heap on error, but each entry carries a PayLoad holding a node index and
        /// its object's index in the traverser's list, so nodes of many objects share one order.
        /// </summary>
        public float[] error;
        private PayLoad[] data;
        public uint size;

        /// <summary>
        /// A reference type, so the heap moves references, and pop returns the same instance that
        /// was pushed.
        /// </summary>
        public class PayLoad
        {
            public int nodeId;
            public int objectId;
            
            
            public PayLoad(int nId, int oId)
            {
                nodeId = nId;
                objectId = oId;
            }
        }
        
        public RalbeTorPriorityQueueMulti (uint max_length) {
            error = new float[max_length];
            data = new PayLoad[max_length];
            size = 0;
        }

        public void push (PayLoad d, float error)
        {
            this.data[size] = d;
            this.error[size] = error;
            this.bubbleUp(size);
            size++;
        }
       
        /// <summary>
        /// As in the single-object heap, size must be above zero; the returned payload is the
        /// former root.
        /// </summary>
        public PayLoad pop ()
        {
            PayLoad res = data[0];
            size--;
            
            if (size > 0)
            {
                data[0] = data[size];
                error[0] = error[size];
                sinkDown(0);
            }
            return res;
        }
  
        private void bubbleUp (uint n)
        {
            PayLoad data = this.data[n];
            float error = this.error[n];
       
            while (n > 0)
            {
                uint parentN = ((n + 1) >> 1) - 1;
                float parent = this.error[parentN];
                if (parent > error)
                    break;
                
                this.data[n] = this.data[parentN];
                this.error[n] = parent;
                this.data[parentN] = data;
                this.error[parentN] = error;
                n = parentN;
            }
        }
       
        private void sinkDown (uint n)
        {
            PayLoad data = this.data[n];
            float error = this.error[n];
       
            while (true)
            {
                uint child2N = (n + 1) << 1;
                uint child1N = child2N - 1;
                int swapN = -1;
                if (child1N < size && this.error[child1N] > error)
                {
                    swapN = (int) child1N;
                }
                if (child2N < size && this.error[child2N] > (swapN == -1 ? error : this.error[child1N])) 
                {
                    swapN = (int) child2N;
                }
                if (swapN == -1)
                    break;
                
                this.data[n] = this.data[swapN];
                this.error[n] = this.error[swapN];
                this.data[swapN] = data;
                this.error[swapN] = error;
                n = (uint) swapN;
            }
        }
    }
    #endregion
    
    /// <summary>
    /// Priority queue that handles work across multiple objects and that inserts in increasing order of distance; 
    /// This means that it is a closest first prio queue.
    /// </summary>
    public class RalbeTorPriorityQueueMultiDist {
      
        /// <summary>
        /// Mirrors the multi-object heap with every comparison reversed: a min-heap on dist, so pop
        /// returns the entry with the smallest distance.
        /// </summary>
        public float[] dist;
        private PayLoad[] data;
        public uint size;

        public class PayLoad
        {
            public int nodeId;
            public int objectId;
            
            
            public PayLoad(int nId, int oId)
            {
                nodeId = nId;
                objectId = oId;
            }
        }
        
        public RalbeTorPriorityQueueMultiDist (uint max_length) {
            dist = new float[max_length];
            data = new PayLoad[max_length];
            size = 0;
        }

        /// <summary>
        /// Push and pop keep the same fixed-capacity and non-empty rules as the error heaps.
        /// </summary>
        public void push (PayLoad d, float dist)
        {
            this.data[size] = d;
            this.dist[size] = dist;
            this.bubbleUp(size);
            size++;
        }
       
        public PayLoad pop ()
        {
            PayLoad res = data[0];
            size--;
            
            if (size > 0)
            {
                data[0] = data[size];
                dist[0] = dist[size];
                sinkDown(0);
            }
            return res;
        }
  
        private void bubbleUp (uint n)
        {
            PayLoad data = this.data[n];
            float dist = this.dist[n];
       
            while (n > 0)
            {
                uint parentN = ((n + 1) >> 1) - 1;
                float parent = this.dist[parentN];
                // Stops when the parent is strictly smaller, so equal distances still move up
                // toward the root.
                if (parent < dist)
                    break;
                
                this.data[n] = this.data[parentN];
                this.dist[n] = parent;
                this.data[parentN] = data;
                this.dist[parentN] = dist;
                n = parentN;
            }
        }
       
        private void sinkDown (uint n)
        {
            PayLoad data = this.data[n];
            float dist = this.dist[n];
       
            while (true)
            {
                uint child2N = (n + 1) << 1;
                uint child1N = child2N - 1;
                int swapN = -1;
                // Picks the smaller child below the moving distance: a node at 5.0 with children
                // at 3.0 and 2.0 swaps with the 2.0 child.
                if (child1N < size && this.dist[child1N] < dist)
                {
                    swapN = (int) child1N;
                }
                if (child2N < size && this.dist[child2N] < (swapN == -1 ? dist : this.dist[child1N])) 
                {
                    swapN = (int) child2N;
                }
                if (swapN == -1)
                    break;
                
                this.data[n] = this.data[swapN];
                this.dist[n] = this.dist[swapN];
                this.data[swapN] = data;
                this.dist[swapN] = dist;
                n = (uint) swapN;
            }
        }
    }
}
