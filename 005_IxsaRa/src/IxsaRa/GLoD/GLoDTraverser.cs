/*
 * Refines a level-of-detail cut over the registered GLoDObjects while keeping within a triangle
 * budget and a GPU memory budget. Traverse clears five shared candidate collections, lets each
 * object fill them and totals triangles, and collapses nodes through ForceCollapse when the total
 * is over budget. UpdateCut then attempts one split, through Split, or through SplitPool when
 * Allocate turned texture pooling on. Before splitting, both paths free room by deleting and
 * collapsing other candidates, skipping the split node and, depending on the step, its sibling or
 * its children. Traverse must run before UpdateCut each frame, because the split step only reads
 * what Traverse collected.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.GLoD;
using System;
using System.Linq;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Vector3 = UnityEngine.Vector3;
using IxsaRa.AsyncTextures;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;

namespace IxsaRa.GLoD
{

    public class GLoDTraverser : MonoBehaviour
    {
        // GLoD Objects
        List<GLoDObject> gLoDObjects;

        /// <summary>
        /// Supplies memMngr, which reports the GPU memory budget and current usage, and
        /// maxTriangleCount, which bounds ForceCollapse; its loading flag is cleared after each
        /// split attempt.
        /// </summary>
        public GLoDRuntime streamer;


        // error bounds
        PayloadDictionary mustSplit = new PayloadDictionary(6, true);
        /// <summary>
        /// These collections are cleared at the start of every Traverse, filled by
        /// GLoDObject.Traverse, and drained by Pop in the split and force methods. A popped
        /// candidate is gone even when it is skipped or its collapse is later abandoned.
        /// </summary>
        PayloadDictionary mightCollapse = new PayloadDictionary(6, false);
        PayloadDictionary canCollapse = new PayloadDictionary(6, false);
        PayloadDictionary mightDelete = new PayloadDictionary(6, false);
        PayloadDictionary canDelete = new PayloadDictionary(6, false);

        // drawing context
        public int triangleCount = 0;
        /// <summary>
        /// True while a split step runs; Cleanup polls it before tearing anything down.
        /// </summary>
        public bool loading = false;
        /// <summary>
        /// At the start of each Traverse this becomes !firstFrame and is then ANDed with every
        /// traversed object's result. Collapses, deletions and splits that return true can clear it
        /// afterwards. prevFrameRefined keeps the previous frame's value for the edge test in
        /// IsRefined.
        /// </summary>
        bool currentFrameRefined = false;
        bool prevFrameRefined = false;

        /// <summary>
        /// Cleared by whichever of UpdateCut or IsRefined runs first, and set again by Cleanup.
        /// </summary>
        public bool firstFrame = true;
        /// <summary>
        /// Set when Traverse had to collapse; the next Split or SplitPool clears it and skips
        /// splitting for that round.
        /// </summary>
        bool forceCollapsed = false;

        public Camera frustumCamera;
        /// <summary>
        /// Computed at the end of Traverse from frustumCamera, so each traversal receives the
        /// planes from the previous call and the very first receives null.
        /// </summary>
        private Plane[] planes = null;

        /// <summary>
        /// Together with deleteRequest, this limits Resources.UnloadUnusedAssets to at most one
        /// call per deleteInterval seconds, and only after some node has been deleted.
        /// </summary>
        double lastDeleteTime = 0f;
        public double deleteInterval = 5.0f;
        bool deleteRequest = false;

        // Texture Pooling
        bool initialized = false;
        /// <summary>
        /// Decided in Allocate. It selects SplitPool over Split and decides whether Cleanup shuts
        /// the texture pool down.
        /// </summary>
        bool enableTexturePooling = false;

        void Awake()
        {
            // The list exists only after Awake, so Register must not be called before it.
            gLoDObjects = new List<GLoDObject>();
        }

        public void Register(GLoDObject gLODObject)
        {
            gLoDObjects.Add(gLODObject);
        }

        /// <summary>
        /// Can run more than once, as RemoveGLoDObject does. Each run recomputes the pooling flag,
        /// initializes the texture pool again when pooling is on, and marks the traverser
        /// initialized.
        /// </summary>
        public void Allocate()
        {
            // Count leaf nodes
            enableTexturePooling = true;
            uint leafCount = 0;
            uint nodesCount = 0;
            foreach (var gLoD in gLoDObjects)
            {
                leafCount += gLoD.leafCount;
                nodesCount += (uint)gLoD.nodes.Count;
                // Pooling stays on only if every object enables it in cfg and the device supports
                // compute shaders; with no objects registered the flag stays true.
                enableTexturePooling &= gLoD.cfg.enableTexturePooling && SystemInfo.supportsComputeShaders;
            }

            if (enableTexturePooling)
            {
                // The pool size argument is 80% of maxGPUMemoryBytes divided by the fixed constant
                // below, truncated to int.
                int totalPoolMemoryGB = (int) (0.8f * (float)streamer.memMngr.maxGPUMemoryBytes / 2.2313698E+07f);
                TexturePoolingManager.instance.Initialize(2048, totalPoolMemoryGB);
            }
            initialized = true;
        }

        /// <summary>
        /// Rebuilds the candidate collections and triangleCount from scratch each call. Only
        /// objects whose wantsToBeTraversed is true contribute triangles and refinement state.
        /// </summary>
        public void Traverse(uint maxTriangleCount)
        {
            mustSplit.Clear();
            mightCollapse.Clear();
            canCollapse.Clear();
            mightDelete.Clear();
            canDelete.Clear();

            triangleCount = 0;

            // Shift the refinement state before recomputing it, so a first frame always counts as
            // not refined.
            prevFrameRefined = currentFrameRefined;
            currentFrameRefined = !firstFrame;

            foreach (var gLoD in gLoDObjects)
            {
                if (gLoD.wantsToBeTraversed)
                {
                    // Compound &= on bool does not short-circuit, so every object's Traverse still
                    // runs after one returns false.
                    currentFrameRefined &= gLoD.Traverse(frustumCamera, planes, mustSplit, mightCollapse, mightDelete, canCollapse, canDelete);

                    triangleCount += (int)gLoD.triangleCount;
                }
                else
                {
                    // Objects that are skipped this frame still add delete candidates, so memory
                    // can be reclaimed from them.
                    gLoD.InsertDeleteCandidates(mightDelete);
                }
            }


            // Example: with deleteInterval 5, a last unload at 10 s and a deletion pending, a call
            // at 16 s unloads and records 16 s; a call at 14 s waits.
            if (Time.time - lastDeleteTime > deleteInterval && deleteRequest)
            {
                lastDeleteTime = Time.time;
                deleteRequest = false;
                Resources.UnloadUnusedAssets();
            }
            planes = GeometryUtility.CalculateFrustumPlanes(frustumCamera);

            // Over budget: this passes no split node to protect and a splitError of 0, so
            // ForceCollapse never stops on error and runs until streamer.maxTriangleCount is met
            // or mightCollapse empties. forceCollapsed then makes the next split step skip.
            if (triangleCount > maxTriangleCount)
            {
                forceCollapsed = true;
                ForceCollapse(null, triangleCount, 0d, frustumCamera, planes, new List<int>() );
            }

        }

        /// <summary>
        /// Every object after glod's traversalId is decremented by one, the same shift that
        /// List.Remove applies to their indexes, because Payload.objectId values index this list.
        /// </summary>
        public void RemoveGLoDObject(GLoDObject glod)
        {
            for (int i = glod.traversalId + 1; i < gLoDObjects.Count; i++)
            {
                gLoDObjects[i].traversalId--;
            }
            gLoDObjects.Remove(glod);
            Allocate();
        }

        /// <summary>
        /// Runs exactly one split step and then clears both loading flags. The first completed call
        /// also ends firstFrame.
        /// </summary>
        public async Task UpdateCut(uint maxTriangleCount)
        {
            loading = true;
            if (enableTexturePooling)
            {
                await SplitPool(maxTriangleCount);
            }
            else
            {
                await Split(maxTriangleCount);
            }

            streamer.loading = false;
            loading = false;

            if (firstFrame)
            {
                firstFrame = false;
            }
        }

        /// <summary>
        /// Memory-budget split path, used when texture pooling is off. It pops one mustSplit
        /// candidate, frees triangles and GPU memory elsewhere if needed, and splits that node only
        /// if both budgets then have room.
        /// </summary>
        public async Task Split(uint maxTriangleCount)
        {
            loading = true;
            // A collapse forced by Traverse uses up this round, so no split follows in the same
            // cycle.
            if (forceCollapsed)
            {
                forceCollapsed = false;
            }
            else
            {
                // we force split this node if other candidates are used
                // otherwise split this node, as it has max runtime error within the queue.
                if (mustSplit.Count > 0)
                {
                    // Exactly one candidate is popped per call, so each UpdateCut refines the cut
                    // by at most one split.
                    Payload splitPayload = mustSplit.Pop();
                    GLoDObject glod = gLoDObjects[splitPayload.objectId];

                    int tCount = 0;
                    ulong memoryFootprint = 0;
                    float splitError = float.MinValue;

                    glod.GetSplitCandidateInfo(splitPayload.nodeId, ref tCount, ref memoryFootprint, ref splitError);

                    // GetSplitCandidateInfo supplies the triangles and bytes the split would add.
                    // Its error is then replaced by the payload's error, which bounds the
                    // mightCollapse and ForceDelete steps below.
                    splitError = (float)splitPayload.error;

                    // The split would exceed the triangle budget, so collapse elsewhere first,
                    // passing the combined count as the target.
                    if (tCount + triangleCount > maxTriangleCount)
                    {
                        ForceCollapse(splitPayload, tCount + triangleCount, splitError, frustumCamera, planes, glod.childrens[splitPayload.nodeId]);
                    }

                    ulong TexturePoolingMemoryFootprint = streamer.memMngr.GetCurrentGPUMemoryBytes() + memoryFootprint;
                    ulong localMemoryFootprint = TexturePoolingMemoryFootprint;
                    bool evictedCollapses = false;
                    bool failure = false;
                    // A node larger than the whole budget can never fit; failure skips both the
                    // freeing steps and the split itself.
                    if (memoryFootprint > streamer.memMngr.maxGPUMemoryBytes)
                    {
                        Debug.LogWarning("GLoDTraverser.Split: Warning, model: " + glod.name + " has nodes that have larger memory footprint than the maximum available memory.");
                        failure = true;
                    }
                    if (!failure && (localMemoryFootprint > streamer.memMngr.maxGPUMemoryBytes))
                    {
                        // The target is the budget minus the split's footprint, which leaves room
                        // for it. Example: budget 1000 and footprint 300 delete nodes until usage
                        // is at most 700. Because failure is false, memoryFootprint is at most the
                        // budget, so this unsigned subtraction cannot wrap.
                        ForceDelete(splitPayload, streamer.memMngr.maxGPUMemoryBytes - memoryFootprint, splitError, glod.childrens[splitPayload.nodeId]);
                        TexturePoolingMemoryFootprint = streamer.memMngr.GetCurrentGPUMemoryBytes() + memoryFootprint;
                        localMemoryFootprint = TexturePoolingMemoryFootprint;

                        // Try to collapse using LIFO first.
                        var potentialCollapses = new Dictionary<Payload, int>();
                        bool fitsMemory = false;
                        // canCollapse candidates are accepted without an error check. Each
                        // accepted collapse is only recorded here, and its node and sibling
                        // footprints are subtracted from the projected total.
                        while (canCollapse.Count > 0 && localMemoryFootprint > streamer.memMngr.maxGPUMemoryBytes)
                        {
                            Payload candidate = canCollapse.Pop();
                            GLoDObject gLoDObject = gLoDObjects[candidate.objectId];
                            float distance = -1f;
                            int toCollapseContainingNodeId = gLoDObject.CanCollapse(candidate.nodeId, frustumCamera, planes,
                                                                                    ref distance);

                            if (toCollapseContainingNodeId != -1)
                            {
                                // Collapsing the split node, or the node whose sibling is the
                                // split node, is excluded; continue also bypasses the check below.
                                if (splitPayload.objectId == candidate.objectId
                                    && ((toCollapseContainingNodeId == splitPayload.nodeId)
                                        || (glod.siblings[toCollapseContainingNodeId] == splitPayload.nodeId)))
                                {
                                    continue;
                                }
                                potentialCollapses.Add(candidate, toCollapseContainingNodeId);
                                localMemoryFootprint -= gLoDObject.nodes[toCollapseContainingNodeId].cfg.memoryFootprint;
                                if (gLoDObject.siblings[toCollapseContainingNodeId] != -1)
                                {
                                    localMemoryFootprint -= gLoDObject.nodes[gLoDObject.siblings[toCollapseContainingNodeId]].cfg.memoryFootprint;
                                }
                            }

                            // localMemoryFootprint only decreases from
                            // TexturePoolingMemoryFootprint, so it can exceed it only after an
                            // unsigned subtraction wraps below zero; evictedCollapses then
                            // abandons every recorded collapse.
                            if (localMemoryFootprint > TexturePoolingMemoryFootprint)
                            {
                                evictedCollapses = true;
                                break;
                            }
                        }

                        if (!evictedCollapses)
                        {
                            // If its not enough, collapse using might collapse list.
                            while (mightCollapse.Count > 0 && localMemoryFootprint > streamer.memMngr.maxGPUMemoryBytes)
                            {
                                Payload candidate = mightCollapse.Pop();
                                GLoDObject gLoDObject = gLoDObjects[candidate.objectId];
                                float distance = -1f;
                                int toCollapseContainingNodeId = gLoDObject.CanCollapse(candidate.nodeId, frustumCamera, planes, ref distance);

                                if (toCollapseContainingNodeId != -1)
                                {
                                    // Only candidates whose distance is below the split's error
                                    // qualify here; fitsMemory records that at least one of them
                                    // was taken.
                                    if (splitError > distance)
                                    {
                                        if (splitPayload.objectId == candidate.objectId
                                            && ((toCollapseContainingNodeId == splitPayload.nodeId)
                                                || (glod.siblings[toCollapseContainingNodeId] == splitPayload.nodeId)))
                                        {
                                            continue;
                                        }
                                        potentialCollapses.Add(candidate, toCollapseContainingNodeId);
                                        fitsMemory = true;
                                        localMemoryFootprint -= gLoDObject.nodes[toCollapseContainingNodeId].cfg.memoryFootprint;
                                        if (gLoDObject.siblings[toCollapseContainingNodeId] != -1)
                                        {
                                            localMemoryFootprint -= gLoDObject.nodes[gLoDObject.siblings[toCollapseContainingNodeId]].cfg.memoryFootprint;
                                        }
                                    }
                                }


                                if (localMemoryFootprint > TexturePoolingMemoryFootprint)
                                {
                                    evictedCollapses = true;
                                    break;
                                }
                            }
                        }
                        // Recorded collapses are applied only when the projection fits the budget;
                        // otherwise nothing is collapsed, although the candidates stay popped.
                        if (!evictedCollapses && localMemoryFootprint <= streamer.memMngr.maxGPUMemoryBytes)
                        {
                            foreach (var collapsePair in potentialCollapses)
                            {
                                var c = collapsePair.Key;
                                var gLod = gLoDObjects[collapsePair.Key.objectId];
                                int actualNodeId = collapsePair.Value;
                                int triCount = 0;
                                gLod.CollapseAndUpdate(actualNodeId, ref triCount);
                                triangleCount -= triCount;
                                // Any accepted mightCollapse candidate marks the frame as not
                                // refined.
                                currentFrameRefined &= !fitsMemory;
                            }
                        }
                    }
                    // Here we decide weither or not too split the node.
                    if (!failure)
                    {
                        // Both checks are strict and use the live memory figure after freeing.
                        // Example: usage 600, budget 1000 and footprint 300 pass, since 600 < 700;
                        // usage 700 does not.
                        if (tCount + triangleCount < maxTriangleCount && streamer.memMngr.GetCurrentGPUMemoryBytes() < (streamer.memMngr.maxGPUMemoryBytes - memoryFootprint))
                        {
                            var t = glod.Split(splitPayload.nodeId, null);
                            await t;
                            // A true result from GLoDObject.Split clears currentFrameRefined.
                            currentFrameRefined &= !t.Result;
                        }
                    }
                }
            }
            streamer.loading = false;
            loading = false;
        }

        /// <summary>
        /// Texture-pool split path. Success depends on reserving every texture the split needs from
        /// TexturePoolingManager rather than on the memMngr budget; reservations are freed again
        /// whenever the split does not happen.
        /// </summary>
        public async Task SplitPool(uint maxTriangleCount)
        {
            loading = true;
            if (forceCollapsed)
            {
                forceCollapsed = false;
            }
            else
            { 
                // we force split this node if other candidates are used
                // otherwise split this node, as it has max runtime error within the queue.
                if (mustSplit.Count > 0)
                {
                    Payload splitPayload = mustSplit.Pop();
                    GLoDObject glod = gLoDObjects[splitPayload.objectId];

                    int tCount = 0;
                    ulong memoryFootprint = 0;
                    float splitError = float.MinValue;

                    // split error this can be changed by texture pooling.
                    List<ulong> textureMemoryFootprints = new List<ulong>();

                    // This overload also lists one footprint per texture the split needs; a zero
                    // entry needs no pool allocation.
                    glod.GetSplitCandidateInfo(splitPayload.nodeId, ref tCount, ref memoryFootprint, ref splitError, ref textureMemoryFootprints);

                    splitError = (float)splitPayload.error;

                    if (tCount + triangleCount > maxTriangleCount)
                    {
                        ForceCollapse(splitPayload, tCount + triangleCount, splitError, frustumCamera, planes, glod.childrens[splitPayload.nodeId]);
                    }

                    // warning memory bigger than budget.
                    if (memoryFootprint > streamer.memMngr.maxGPUMemoryBytes)
                    {
                        // Unlike Split, an oversized node only logs here, and texture allocation
                        // decides the outcome.
                        Debug.LogWarning("GLoDTraverser.Split: Warning, model: " + glod.name + " has nodes that have larger memory footprint than the maximum available memory.");
                    }

                    // try to allocate texture memory
                    bool texture_allocation_succeded;      
                    List<TextureAllocationResult> textureAllocationResults = new List<TextureAllocationResult> ();
                    if (textureMemoryFootprints.Count > 0)
                    {
                        for (int i = 0; i < textureMemoryFootprints.Count; i++)
                        {
                            if (textureMemoryFootprints[i] > 0)
                            {
                                // Results stay index-aligned with textureMemoryFootprints. A null
                                // entry means a zero-size texture or a failed allocation, and
                                // later retries fill only the non-zero slots that are still null.
                                textureAllocationResults.Add(TexturePoolingManager.instance.Allocate((long)textureMemoryFootprints[i]));
                            }   
                            else
                            {
                                textureAllocationResults.Add(null);
                            }
                        }

                        // Allocation succeeds only if every non-zero entry has a result; an empty
                        // list counts as success.
                        texture_allocation_succeded = true;
                        for (int i = 0; i < textureMemoryFootprints.Count; i++)
                        {
                            if (textureMemoryFootprints[i] > 0 && textureAllocationResults[i] == null)
                            {
                                texture_allocation_succeded = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        texture_allocation_succeded = true;
                    }

                    if (!texture_allocation_succeded)
                    {

                        // delete content in LIFO order from the candidate list the 
                        // split node is a child of.
                        texture_allocation_succeded = ForceDeleteAndAllocate(splitPayload, memoryFootprint, splitError, ref textureMemoryFootprints, ref textureAllocationResults);

                        var potentialCollapses = new Dictionary<Payload, int>();

                        // If deleting was not enough, canCollapse candidates are collapsed
                        // immediately, one at a time. Pending allocations are retried after each
                        // collapse until all succeed or the collection empties; no error bound
                        // applies here.
                        while (canCollapse.Count > 0 && (texture_allocation_succeded == false))
                        {
                            Payload candidate = canCollapse.Pop();
                            GLoDObject gLoDObject = gLoDObjects[candidate.objectId];
                            float distance = -1f;
                            int toCollapseContainingNodeId = gLoDObject.CanCollapse(candidate.nodeId, frustumCamera, planes, ref distance);
                            if (toCollapseContainingNodeId != -1)
                            {
                                // Skips collapsing the split node, or the node whose sibling is
                                // the split node.
                                if (!(splitPayload.objectId == candidate.objectId
                                    && ((toCollapseContainingNodeId == splitPayload.nodeId)
                                        || (glod.siblings[toCollapseContainingNodeId] == splitPayload.nodeId))))
                                {
                                    // Apply the collapse.
                                    int c = 0;
                                    gLoDObject.CollapseAndUpdate(toCollapseContainingNodeId, ref c);

                                    // Try to allocate texture.
                                    for (int j = 0; j < textureMemoryFootprints.Count; j++)
                                    {
                                        if (textureMemoryFootprints[j] > 0 && textureAllocationResults[j] == null)
                                        {
                                            textureAllocationResults[j] = TexturePoolingManager.instance.Allocate((long)textureMemoryFootprints[j]);
                                        }
                                    }

                                    // Update allocation status.
                                    texture_allocation_succeded = true;
                                    for (int j = 0; j < textureMemoryFootprints.Count; j++)
                                    {
                                        if (textureMemoryFootprints[j] > 0 && textureAllocationResults[j] == null)
                                        {
                                            texture_allocation_succeded = false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        if (!texture_allocation_succeded)
                        {
                            // Nothing worked so free all '''safe''' textures from this split candidate.
                            for (int i = 0; i < textureMemoryFootprints.Count; i++)
                            {
                                // Partial reservations are returned to the pool and the list is
                                // cleared, so a failure leaves no pool memory held;
                                // texture_allocation_succeded stays false, which blocks the split
                                // below.
                                if (textureMemoryFootprints[i] > 0 && textureAllocationResults[i] != null)
                                {
                                    TexturePoolingManager.instance.Free(textureAllocationResults[i]);
                                }   
                            }
                            textureAllocationResults.Clear();
                        }

                    }
                    //  Here we decide weither or not too split the node.
                    if ((tCount + triangleCount < maxTriangleCount) && texture_allocation_succeded)
                    {
                        // The reserved textures are handed to GLoDObject.Split together with the
                        // node.
                        var t = glod.Split(splitPayload.nodeId, textureAllocationResults);
                        await t;
                        currentFrameRefined &= !t.Result;
                    }
                    else if (texture_allocation_succeded)
                    {
                        // Textures were reserved but the triangle budget blocks the split, so
                        // every reservation is released.
                        for (int i = 0; i < textureAllocationResults.Count; i++)
                        {
                            if (textureAllocationResults[i] != null)
                            {
                                TexturePoolingManager.instance.Free(textureAllocationResults[i]);
                            }
                        }
                    }
                }
            }
            streamer.loading = false;
            loading = false;
        }

        public async Task Cleanup()
        {
            // Wait for any running split step to finish, yielding once per check, before tearing
            // anything down.
            while (loading)
                await Task.Yield();
            // clean up render buffers
            foreach (var glod in gLoDObjects)
            {
                // UnityEngine.Object equality also treats destroyed objects as null, so entries
                // that are already destroyed are skipped.
                if (glod != null)
                {
                    glod.Cleanup();
                    Destroy(glod.gameObject);
                }
            }
            streamer.memMngr.meshMngr.Cleanup();
            if (enableTexturePooling)
            {
                await TexturePoolingManager.instance.Cleanup();
            }
            // The unload is awaited by polling isDone, so the state reset below happens only after
            // assets are released.
            AsyncOperation asyncOp = Resources.UnloadUnusedAssets();

            while (!asyncOp.isDone)
                await Task.Yield();

            // Resets to the state after Awake: empty registration list, empty candidates, and
            // firstFrame set so refinement tracking restarts.
            triangleCount = 0;
            gLoDObjects.Clear();
            mustSplit.Clear();
            mightCollapse.Clear();
            canCollapse.Clear();
            mightDelete.Clear();
            canDelete.Clear();
            firstFrame = true;
        }

        /// <summary>
        /// Pops mightCollapse candidates and collapses them until the target triangle count meets
        /// the budget, keeping triangleCount in step with every collapse it applies.
        /// </summary>
        public void ForceCollapse(  Payload splitPayload, 
                                    int targetTriangleCount, 
                                    double splitError, 
                                    Camera frustumCamera, 
                                    Plane[] planes, 
                                    List<int> children)
        {
            int collapseTriangleCount = 0;
            // The loop bound is streamer.maxTriangleCount, not a caller argument. Example: a
            // target of 120000 against a budget of 100000, with a collapse that frees 15000,
            // leaves 105000, so another candidate is popped.
            while (targetTriangleCount > streamer.maxTriangleCount && mightCollapse.Count > 0)
            {
                Payload candidate = mightCollapse.Pop();
                GLoDObject gLoDObject = gLoDObjects[candidate.objectId];
                float distance = -1f;
                int toCollapseContainingNodeId = gLoDObject.CanCollapse(candidate.nodeId, frustumCamera, planes, ref distance);
                if (toCollapseContainingNodeId != -1)
                {
                    // A null splitPayload, as passed by Traverse, excludes nothing. Otherwise the
                    // split node and the node whose sibling is the split node are skipped.
                    if (splitPayload == null ||
                        splitPayload.objectId != candidate.objectId
                        || ((toCollapseContainingNodeId != splitPayload.nodeId)
                            && (gLoDObject.siblings[toCollapseContainingNodeId] != splitPayload.nodeId)))
                    {
                        // With a positive splitError, the first acceptable candidate whose
                        // distance exceeds it ends the whole loop and leaves the rest of
                        // mightCollapse in place.
                        if (splitError > 0 &&  distance > splitError)
                        {
                            break;
                        }
                        collapseTriangleCount = 0;
                        
                        gLoDObject.CollapseAndUpdate(toCollapseContainingNodeId, ref collapseTriangleCount);
                        // Each collapse clears currentFrameRefined and lowers both the live count
                        // and the target by the triangles removed.
                        currentFrameRefined = false;
                        triangleCount -= collapseTriangleCount;
                        targetTriangleCount -= collapseTriangleCount;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes nodes until GPU usage is at or below targetMemoryFootprint, first from canDelete
        /// and then from mightDelete, never deleting the split node itself.
        /// </summary>
        public void ForceDelete(  Payload splitPayLoad, 
                                ulong targetMemoryFootprint, 
                                float splitError, List<int> children)
        {
            // With no split payload, both ids are -1, so no candidate matches the split node.
            int splitObjId = splitPayLoad == null ? -1 : splitPayLoad.objectId;
            int splitNodeId = splitPayLoad == null ? -1 : splitPayLoad.nodeId;
            while (streamer.memMngr.GetCurrentGPUMemoryBytes() > targetMemoryFootprint && canDelete.Count > 0)
            {
                Payload candidate = canDelete.Pop();
                // The split node itself is skipped. A child of the split node in the same object
                // ends this phase instead of being skipped; -1 entries in children never match.
                if (candidate.objectId != splitObjId || candidate.nodeId != splitNodeId)
                {
                    if (candidate.objectId == splitObjId)
                    {
                        bool isChild = false;

                        foreach (int child in children)
                        {
                            if (child != -1 && child == candidate.nodeId)
                            {
                                isChild = true;
                                break;
                            }
                        }

                        if (isChild)
                            break;
                    }

                    gLoDObjects[candidate.objectId].DeleteNode(candidate.nodeId);
                    // deleteRequest lets a later Traverse call Resources.UnloadUnusedAssets once
                    // the interval allows.
                    deleteRequest = true;
                }
            }

            // we need to traverse the whole tree to delete a node that has higher
            // error value than the one we want to split.
            while (mightDelete.Count > 0 && streamer.memMngr.GetCurrentGPUMemoryBytes() > targetMemoryFootprint)
            {
                Payload candidate = mightDelete.Pop();
                GLoDObject gLoDObject = gLoDObjects[candidate.objectId];
                if (candidate.objectId != splitObjId || candidate.nodeId != splitNodeId)
                {
                    if (candidate.objectId == splitObjId)
                    {
                        bool isChild = false;

                        foreach (int child in children)
                        {
                            if (child != -1 && child == candidate.nodeId)
                            {
                                isChild = true;
                                break;
                            }
                        }

                        if (isChild)
                            break;
                    }
                    // This second phase also stops at the first candidate whose runtime error
                    // exceeds splitError, and every deletion in it clears currentFrameRefined.
                    if (gLoDObject.runtimeErrors[candidate.nodeId] > splitError)
                        break;

                    currentFrameRefined = false;
                    gLoDObject.DeleteNode(candidate.nodeId);
                    deleteRequest = true;
                }
            }
        }


        // Phase 0: use available candidates from canDelete array, even if they needs collapsing.
        // Phase 1: traverse entire GLoD hierarchy and list all nodes (nodes with higher error first).
        private bool ForceDeleteAndAllocate(Payload splitPayLoad,
                                            ulong targetMemoryFootprint,
                                            float splitError,
                                            ref List<ulong> textureMemoryFootprints,
                                            ref List<TextureAllocationResult> textureAllocationResults)
        {
            // Returns true once every non-zero texture footprint has a pool result. GPU usage is
            // never checked; only allocation results decide. The first phase skips children of the
            // split node, while the second ends at one.
            bool allocSucceeded = false;
            // Try can delete list.
            while (canDelete.Count > 0)
            {
                Payload candidate = canDelete.Pop();
                if (candidate.objectId != splitPayLoad.objectId || candidate.nodeId != splitPayLoad.nodeId)
                {
                    GLoDObject gLoDObject = gLoDObjects[candidate.objectId];
                    List<int> children = gLoDObjects[splitPayLoad.objectId].childrens[splitPayLoad.nodeId];
                    bool isChild = false;

                    foreach (int child in children)
                    {
                        // children belongs to the split node's own object, so a match also
                        // requires the same objectId.
                        if (candidate.objectId == splitPayLoad.objectId && candidate.nodeId == child)
                        {
                            isChild = true;
                            break;
                        }
                    }

                    if (!isChild)
                    {
                        gLoDObject.DeleteNode(candidate.nodeId);

                        // Try to allocate textures.
                        for (int i = 0; i < textureMemoryFootprints.Count; i++)
                        {
                            if (textureMemoryFootprints[i] > 0 && textureAllocationResults[i] == null)
                            {
                                textureAllocationResults[i] = TexturePoolingManager.instance.Allocate((long)textureMemoryFootprints[i]);
                            }
                        }
                        allocSucceeded = true;
                        for (int i = 0; i < textureMemoryFootprints.Count; i++)
                        {
                            if (textureMemoryFootprints[i] > 0 && textureAllocationResults[i] == null)
                            {
                                allocSucceeded = false;
                                break;
                            }
                        }
                        if (allocSucceeded)
                            break;
                    }
                }
            }
            // Traverse hierarchy.
            if (!allocSucceeded)
            {
                while (mightDelete.Count > 0)
                {
                    Payload candidate = mightDelete.Pop();
                    if (candidate.objectId != splitPayLoad.objectId || candidate.nodeId != splitPayLoad.nodeId)
                    {
                        GLoDObject gLoDObject = gLoDObjects[candidate.objectId];
                        List<int> children = gLoDObjects[splitPayLoad.objectId].childrens[splitPayLoad.nodeId];
                        bool isChild = false;

                        foreach (int child in children)
                        {
                            if (candidate.objectId == splitPayLoad.objectId && candidate.nodeId == child)
                            {
                                isChild = true;
                                break;
                            }
                        }

                        // In this phase a child of the split node ends the loop, whereas the first
                        // phase only skips it.
                        if (isChild)
                            break;

                        // As in ForceDelete, stop before a node with higher error than the split.
                        if (gLoDObject.runtimeErrors[candidate.nodeId] > splitError)
                            break;

                        // Destroy.
                        gLoDObject.DeleteNode(candidate.nodeId);

                        // Try to allocate textures.
                        for (int i = 0; i < textureMemoryFootprints.Count; i++)
                        {
                            if (textureMemoryFootprints[i] > 0 && textureAllocationResults[i] == null)
                            {
                                textureAllocationResults[i] = TexturePoolingManager.instance.Allocate((long)textureMemoryFootprints[i]);
                            }
                        }

                        allocSucceeded = true;
                        for (int i = 0; i < textureMemoryFootprints.Count; i++)
                        {
                            if (textureMemoryFootprints[i] > 0 && textureAllocationResults[i] == null)
                            {
                                allocSucceeded = false;
                                break;
                            }
                        }
                        if (allocSucceeded)
                            break;
                    }
                }
            }
            return allocSucceeded;
        }
        #region public API

        /// <summary>
        /// The first call clears firstFrame and reports false. After that it reports the rising
        /// edge: true only when this frame is refined and the previous one was not.
        /// </summary>
        public bool IsRefined()
        {
            if (firstFrame)
            {
                firstFrame = false;
                return false;
            }
            else
            {
                return currentFrameRefined && !prevFrameRefined;
            }
        }

        public bool IsInitialized()
        {
            return initialized;
        }

        /// <summary>
        /// Returns the live list itself, so any change made through it also changes objectId
        /// indexing.
        /// </summary>
        public List<GLoDObject> GetGLoDObjects()
        {
            return gLoDObjects;
        }

        public int GetGLoDObjectsCount()
        {
            if (gLoDObjects != null)
                return gLoDObjects.Count;
            return 0;
        }

        public GLoDObject GetLastRegisteredObject()
        {
            if (gLoDObjects != null && gLoDObjects.Count > 0)
                return gLoDObjects[gLoDObjects.Count - 1];
            return null;
        }

        public bool IsGLoDObjectRegistered(GLoDObject glod)
        {
            if (glod == null)
            {
                return false;
            }
            return gLoDObjects.Contains(glod);
        }

        public bool IsTexturePoolingEnabled()
        {
            return enableTexturePooling;
        }

        #endregion
    }

}
