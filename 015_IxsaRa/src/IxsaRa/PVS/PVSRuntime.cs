using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using IxsaRa.GLoD;
using Galdatec.RalbeTorNexus;
using System;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace IxsaRa.PVS
{
    // concepts:
    // - maintain dictionaries for ModelAdapters and CKDTrees
    // - maintain a list for pvsCells read from the pvsConfig.json
    // - maintain white and black lists for objectIds
    // - maintain a final state dictionary which defines the states of the objectModels in the last frame
    //
    // a coroutine request all required ressources. ensure to request new ressources only once.
    // a callback in the coroutine will decide based on maybe available mD5 sums and the fetched pvsConfig to load onlny the necessary CKDTrees on disk
    // after all CKDTrees are requested, the runtime will switch to PVS runtime mode
    //
    // at runtime, each frame we do the follwing
    //  - determine the cell we are in based on camera position
    //  - determine the node we are in
    // if there is a new node
    //  -collect all objectIds ( black and white included) from node, disable all ObjectModels corresponding to those objectIds
    //  - enable objectIds from node and objectIds from the white list.
    // if the node didnt change:
    //  - traverse the existing white and black list and set the finalStateDict accordingly.
    //  apply the state from the finalStateDict to the ObjectModels.
    //

    public class PVSRuntime : MonoBehaviour
    {

        /// <summary>
        /// Static events are shared by every PVSRuntime instance, so a listener receives the
        /// instance that started or stopped and must check which one it is.
        /// </summary>
        public class PVSRuntimeEvent : UnityEvent<PVSRuntime> { }
        public static PVSRuntimeEvent onRunning = new PVSRuntimeEvent();
        public static PVSRuntimeEvent onStopping = new PVSRuntimeEvent();

        public class PVSRuntimeEnterCellEvent : UnityEvent<PVSConfig.PVSCell> { }
        public PVSRuntimeEnterCellEvent onEnterCell = new PVSRuntimeEnterCellEvent();

        public class PVSRuntimeEnterKDTreeNodeEvent : UnityEvent<KDTree.Node> { }
        public PVSRuntimeEnterKDTreeNodeEvent onEnterKDTreeNode = new PVSRuntimeEnterKDTreeNodeEvent();

        private readonly object startPvsLock = new object();
        public Camera m_cam;

        public string diskCachePath = "";

        public RalbeTorNexusObjectLoader nol; // the Nexus object loader holding the information nxs Objects and models
        public bool hasNxs = false;
        private bool nxsReady = false;

        public GLoDRuntime glodRuntime; 
        public bool hasGlb = false;
        private bool glbReady = false;

        public string pvsUrl = ""; // url of the PVS json containing all pvs information. ( pvs cells, affected objects etc. )
        public string pvsUrlAuthString = ""; // Fetch the pvs.json with auth
        public string pvsDataAuthString = ""; // set the auth for the pvs data request. only set this plugin if your currently logged in user is allowed to access the data folder

        private List<GameObject> debugCells = new List<GameObject>(); // maintaining debugCell GameObjects
        private string moduleVersion = "2.0.3";
        private List<GLoDObject> glodObjects;
        public bool running; // if the pvsRuntime is running.
        private string lastName = ""; // last name of the cell we were in
        public Material debugMaterial; // Visualizes PVS leaf cells if this material is set
        public bool debugAndVisualizeCells;

        // Dictionaries ----------------------------------------

        private Dictionary<ushort, ModelAdapter> modelDict = new Dictionary<ushort, ModelAdapter>(); // Dictionary of all present model instances in the current scene
        private Dictionary<ushort, bool> finalStateDict = new Dictionary<ushort, bool>(); // Dictionary to maintain the final state to apply to the objectids
        private List<ushort> whiteList = new List<ushort>();
        private List<ushort> blackList = new List<ushort>();
        public Dictionary<int, CKDTree> cKDTreeDict = new Dictionary<int, CKDTree>(); // Dictionary of cKDTree streams
        private PVSConfig pvsConfig = null; // pvsConfig - > this variables gets serialzed from the endpoint

        //------------------------------------------------------
        // Model Registration
        public string GetModuleVersion()
        {
            return moduleVersion;
        }

        /// <summary>
        /// Returns false when the id was never registered from a loaded model or is already listed.
        /// Listing an id forces it visible at once and on every later frame, since Update
        /// re-applies the white list after the node contents.
        /// </summary>
        public bool AddObjectToWhiteList(ushort id)
        {
            // check if objectId was registered
            if (!modelDict.ContainsKey(id))
                return false;

            // prevent double registration
            if (whiteList.Contains(id))
                return false;

            whiteList.Add(id);

            // force unhide
            modelDict[id].UnHide();

            return true;
        }
        /// <summary>
        /// Returns false for unregistered or already listed ids. The black list is applied after
        /// the white list in Update, so an id on both lists ends up hidden.
        /// </summary>
        public bool AddObjectToBlackList(ushort id)
        {
            // check if objectid was registered
            if (!modelDict.ContainsKey(id))
                return false;

            // prevent double registration
            if (blackList.Contains(id))
                return false;

            blackList.Add(id);

            // force hide
            modelDict[id].Hide();

            return true;
        }

        /// <summary>
        /// Returns false when the id is not listed. After removal the model falls back to what the
        /// current node says, or to the global object list while the camera is outside every cell.
        /// </summary>
        public bool RemoveObjectFromWhiteList(ushort id)
        {
            // check if the id is actually there
            if (!whiteList.Contains(id))
                return false;

            // remove from whitelist
            whiteList.Remove(id);

            // change model state according to node contents
            // another side affect: this should output false, if the objectIDs is
            // not in the node content
            if (lastNode != null)
                modelDict[id].SetState(lastNode.objectIDs.Contains(id));
            else
                modelDict[id].SetState(pvsConfig.objectIds.Contains(id));

            return true;
        }
        /// <summary>
        /// Mirror of RemoveObjectFromWhiteList. It depends on pvsConfig being loaded whenever
        /// lastNode is null, because the fallback reads pvsConfig.objectIds.
        /// </summary>
        public bool RemoveObjectFromBlackList(ushort id)
        {
            // check if the id is actually there
            if (!blackList.Contains(id))
                return false;

            // remove from blacklist
            blackList.Remove(id);

            // change model state according to node contents
            // another side affect: this should output false, if the objectIDs is
            // not in the node content
            if(lastNode!=null)
                modelDict[id].SetState(lastNode.objectIDs.Contains(id));
            else
                modelDict[id].SetState(pvsConfig.objectIds.Contains(id));

            return true;
        }
        //------------------------------------------------------
        // Entry Poit for enabling -> Wait until GLOD and/or NXS are completly ready
        void Awake()
        {
            Debug.Log("RalbeTorPVS version: " + moduleVersion);
        }

        /// <summary>
        /// Listeners are only attached when a url is set. Readiness flags are reset here so a
        /// re-enable waits for fresh ready events before loading again.
        /// </summary>
        private void OnEnable()
        {
            if (pvsUrl == "")
            {
                Debug.LogError("PVSRuntime: pvsUrl missing! handle this");
                return;
            }

            if (diskCachePath != "") // If someone wants to strore things they actually have to make sure the dir exists. this writes a syscall sadly...
                Directory.CreateDirectory(diskCachePath);

            glbReady = false;
            nxsReady = false;
            running = false;

            if (null != nol && hasNxs)
            {
                // add a listener for NXS ObjectLoader "OnReady"
                nol.onTraverserRunning.AddListener(NexusTraverserRunning);
            }

            if (null != glodRuntime && hasGlb)
            {
                glodRuntime.onLoaded.AddListener(GLoDRuntimeRunning);
            }
        }

        private void OnDisable()
        {
            ShutDown();

            if (null != nol && hasNxs)
            {
                // remove the listener for NXS ObjectLoader "OnReady"
                nol.onTraverserRunning.RemoveListener(NexusTraverserRunning);
            }

            if(glodRuntime!=null && hasGlb)
            {
                glodRuntime.onLoaded.RemoveListener(GLoDRuntimeRunning);
            }
        }

        /// <summary>
        /// Either ready callback may arrive first. The lock and the check of the other flag make
        /// sure the config is loaded once both required sources are ready, or once the only
        /// required one is.
        /// </summary>
        private void GLoDRuntimeRunning(List<GLoDObject> g)
        {
            lock (startPvsLock)
            {
                glodObjects = g;
                glbReady = true;

                // start pvs if nexus is already ready or completly absent
                if (!hasNxs || nxsReady)
                    StartCoroutine(LoadPVSFromUrl(this.pvsUrl, PreparePVS));
            }
            
        }

        private void NexusTraverserRunning(RalbeTorNexusObjectsTraverser nost)
        {

            lock (startPvsLock)
            {
                nxsReady = true;

                // start pvs if glod is already ready or completly absent
                if (!hasGlb || glbReady)
                    StartCoroutine(LoadPVSFromUrl(this.pvsUrl, PreparePVS));
            }
        }

        /// <summary>
        /// Clears all registered state so that a later re-enable starts from scratch. Hidden models
        /// are not restored here.
        /// </summary>
        private void ShutDown()
        {
            // clear the dictionaries and lists
            modelDict.Clear();
            cKDTreeDict.Clear();
            pvsConfig = null;

            glbReady = false;
            nxsReady = false;
            running = false;

            whiteList.Clear();
            blackList.Clear();

            // remove the debug Cells/GOs
            foreach (var obj in debugCells)
                Destroy(obj);

            debugCells.Clear();

            onStopping.Invoke(this);
        }

        /// <summary>
        /// The cast to ushort truncates object ids above 65535. Duplicate ids would make Add throw.
        /// </summary>
        private void RegisterNexusObjects()
        {
            // register all NXS objects
            foreach (var obj in nol.GetNexusObjects())
            {
                // create the adapters
                RalbeTorNexusObject vrnxsobj = obj.GetComponent<RalbeTorNexusObject>();

                if (null == vrnxsobj)
                {
                    Debug.LogError("PVSRuntime: ERROR handle this!");
                    continue;
                }

                NexusAdapter na = new NexusAdapter(vrnxsobj);

                // add to the model dictionary
                modelDict.Add((ushort)vrnxsobj.objectId, na);
            }
        }

        private void RegisterGlbObjects()
        {
            foreach(var obj  in glodObjects)
            {
                GLoDAdapter ga = new GLoDAdapter(obj);

                // add to the model diectionary
                modelDict.Add((ushort)obj.objectId, ga);
            }
        }

        // Run through the pvs config and collect all objectids that fits to the provided prefixes.
        private void ParsePvsConfig()
        {
            // sort objectIds into pvscell
            foreach (var model in modelDict)
            {
                ModelAdapter ma = model.Value;
                
                // check for each cell
                foreach (PVSConfig.PVSCell c in pvsConfig.pvsCells)
                    foreach (string prefix in c.prefixes)
                        if (ma.FixtureId().StartsWith(prefix) || "*" == prefix)
                        {
                            c.objectIds.Add((ushort)ma.ObjectId());
                            break;
                        }

                // check for each pvsConfig objectIds
                foreach (string prefix in pvsConfig.prefixes)
                    if (ma.FixtureId().StartsWith(prefix) || "*" == prefix)
                    {
                        pvsConfig.objectIds.Add((ushort)ma.ObjectId());
                        break;
                    }
            }
        }

        /// <summary>
        /// modelDict is rebuilt from scratch each time the config arrives. Trees are then loaded
        /// one cell after another, and the runtime starts only after the last tree has been loaded.
        /// </summary>
        private void PreparePVS(bool res)
        {
            if(res)
            {
                // Start working with the assets if GLOD or NXS is ready
                // add the glod objects to the dictionary
                modelDict.Clear();
                cKDTreeDict.Clear();

                // parse the pvs ressources
                // if we got NXS, this is important, and hence we use the pvs relevant object for the application
                if (nxsReady) RegisterNexusObjects();
                if (glbReady) RegisterGlbObjects();

                // start parsing the pvs Config with the already aquired adapters
                ParsePvsConfig();

                // send a next coroutine to load the serialized pvs trees
                int nexCKDTreeCellId = GetNextPVSCellIdWithPvsCFileUrl(0);
                // -1 means no cell has a tree url, so there is nothing to download.
                if (-1 == nexCKDTreeCellId)
                    StartPVS(); // no ckd tree needed to be loaded... start the pvs runtime here
                else
                    StartCoroutine(LoadCKDTreeFromUrlRecursive(pvsConfig.pvsCells[nexCKDTreeCellId].pvsCFileUrl, nexCKDTreeCellId));
            }
            else
                Debug.LogError("PVSRuntime not ready!");
        }

        private void ConstructDebugCells()
        {
            pvsConfig.Dump();

            debugCells.Clear();
            foreach (var cell in pvsConfig.pvsCells)
            {
                GameObject debugCell = GameObject.CreatePrimitive(PrimitiveType.Cube);
                debugCell.transform.parent = this.gameObject.transform;
                debugCell.transform.position = cell.position;
                debugCell.transform.localEulerAngles = cell.rotation;
                debugCell.transform.localScale = cell.scale;
                debugCell.GetComponent<MeshRenderer>().material = debugMaterial;

                debugCell.name = cell.name;
                debugCells.Add(debugCell);
            }
        }

        private void StartPVS()
        {
            if(debugAndVisualizeCells)
                ConstructDebugCells();
            // Every model starts hidden, so only the contents of the first node become visible.
            DisableAllObjectsAtBeginning();
            // A non-null dummy node with empty bounds makes the first frame take the node-change
            // branch, so the real node's contents get enabled.
            lastNode = new KDTree.Node(Vector3.zero, Vector3.zero); // Create a dummy root node that is fatalls less then zero but completly disables all objectids for first frame
            lastName = "defaultNameAtStart";
            whiteList.Clear();
            blackList.Clear();
            running = true;

            Debug.Log("PVSRuntime: Starting....");
            onRunning.Invoke(this);
        }

        private void DisableAllObjectsAtBeginning()
        {
            foreach (var mod in modelDict)
            {
                mod.Value.Hide();
            }
        }

        private void EnableObjectsInList(List<ushort> l)
        {
            foreach (var id in l)
            {
                finalStateDict[id] = true;
            }
        }

        private void DisableObjectsInList(List<ushort> l)
        {
            foreach (var id in l)
            {
                finalStateDict[id] = false;
            }
        }

        // execute the state found in the final state dictionary
        private void ApplyFinalState()
        {
            // iterate trough final state dictionary, and find the corresponding model adapters
            foreach(var e in finalStateDict)
            {
                modelDict[e.Key].SetState(e.Value);
            }
        }

        public string DumpStats()
        {
            int on = 0;
            int off = 0;

            foreach (var d in modelDict)
            {
                if (d.Value.Visible())
                    on++;
                else
                    off++;
            }
            return "PVSRuntime: " + on + " on | " + off + " off | total: " + modelDict.Count + " lastNode " + lastNode?.GetHashCode();
        }

        // PVS Runtime Update function
        private KDTree.Node lastNode = null;
        /// <summary>
        /// finalStateDict only holds ids touched this frame. Models that are not mentioned keep
        /// whatever state they had before, so only the difference from the previous node is
        /// written.
        /// </summary>
        void Update()
        {
            // Do Nothing, if PVS not ready..
            if (!running || null == m_cam)
                return;

            // final state cleared
            finalStateDict.Clear();

            // traverse tree to the current node
            var currentNode = GetNode(m_cam.transform.position, lastNode);

            // only do something if we have a new node...
            //  or if there was no new node but also no old one
            if (currentNode != lastNode)
            {
                // if it is a null node ( on the outside ) we have to enable all Ids from PvsConfigObjects in order to be save.
                if(null == currentNode)
                {
                    // disable all objectids from the previous pvsCell or from the pvsConfig object list
                    if(lastNode!=null && lastNode.objectIDs!=null)
                        DisableObjectsInList(lastNode.objectIDs);
                    // enable all objectTids from the general pvs config file on the outside
                    EnableObjectsInList(pvsConfig.objectIds);
                }
                // only hide ids in list if no previous node
                else if(null == lastNode)
                {
                    DisableObjectsInList(pvsConfig.objectIds);

                    // get the object ids from the node
                    EnableObjectsInList(currentNode.objectIDs);
                }
                // change states of the node to become the new node
                else
                {
                    // only disable new objects not present in the currentnode ( exclude this case: no content in the node, dont produce garbage )
                    if (lastNode.objectIDs != null)
                        DisableObjectsInList(lastNode.objectIDs);

                    // get the object ids from the node
                    EnableObjectsInList(currentNode.objectIDs);
                }
                
            }
            // remember node...
            lastNode = currentNode;

            // parse the white and black lists
            EnableObjectsInList(whiteList);
            DisableObjectsInList(blackList);

            // apply final state / enable objects from white list ( execpt, those who are "in plan" )
            ApplyFinalState();
        }

        /// <summary>
        /// Cells are tested in list order and the first one containing the camera wins. The
        /// position is converted into the cell's local space through the inverse of its TRS matrix.
        /// </summary>
        private KDTree.Node GetNode(Vector3 pos, KDTree.Node lastNode)
        {

            // run through the cells
            foreach (var cell in pvsConfig.pvsCells)
            {
                Quaternion rot = Quaternion.Euler(cell.rotation.x, cell.rotation.y, cell.rotation.z);
                Matrix4x4 trans = Matrix4x4.TRS(cell.position, rot, cell.scale).inverse;
                Vector3 localCameraPos = trans.MultiplyPoint3x4(pos);

                // check if it is in cell
                if (cell.Contains(localCameraPos))
                {
                    // check the lastNode. careful: maybe the last node was not saved and only the cell is returned.
                    //  check with last name / event name to verify if there was no change withing the nodes
                    if (lastNode != null && lastName == cell.name && lastNode.Contains(localCameraPos))
                        return lastNode;

                    // Switching Cell, fire an event that we enter a new CKdTree
                    if (lastName != cell.name)
                    {
                        lastName = cell.name;
                        // if cKDTreeID is -1, there was no present tree for this cell so far. npbody cares about it, because contents are just in the pvs root node ( unspecifc nodes just render physically everything)
                        onEnterCell.Invoke(cell);
                    }

                    // retrieve the CKDTree from the current cell if its not -1 ( no spacial optimization given )
                    if (cell.cKDTreeId != -1)
                    {

                        // now visit CKDTree to find the node
                        KDTree.Node nextNode = cKDTreeDict[cell.cKDTreeId].SearchNode(localCameraPos);
                        onEnterKDTreeNode.Invoke(nextNode);

                        return nextNode;
                    }
                    else
                        return new KDTree.Node(cell.bbxMin, cell.bbxMax, cell.typeInside) // else shift bbx according to objectIds node...
                        {
                            objectIDs = cell.objectIds
                        };

                }

            }

            // if we are here, the user is completly outside the defined pvs structure...
            // show every object from the pvsConfig objects list
            if (lastName != pvsConfig.name)
            {
                lastName = pvsConfig.name;

                // wrap this inside a pvsCell construct, this is the "root" case for the pvs, where the pvsConfig Object collects and rules everything to be visible.
                PVSConfig.PVSCell allinclusive = new PVSConfig.PVSCell();
                allinclusive.name = pvsConfig.name;
                allinclusive.eventName = pvsConfig.eventName;
                allinclusive.objectIds = pvsConfig.objectIds;

                // build a new pvscell to wrap the content of the whole recursive traversal
                onEnterCell.Invoke(allinclusive);
            }

            return null;

        }

        

        // PVS Loading Coroutine
        // Each ressource handled in PVS will start its own coroutine ( full script ) and is performed after the other.
        IEnumerator LoadPVSFromUrl(string url, System.Action<bool> callback)
        {
            Debug.Log("PVSRuntime LoadPVSFromUrl requesting " + url);
            using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
            {
                if ("" != pvsUrlAuthString)
                {
                    webRequest.SetRequestHeader("AUTHORIZATION", pvsUrlAuthString);
                }
                // Request and wait for the desired page 
                yield return webRequest.SendWebRequest();
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error: " + url + " " + webRequest.error);
                    callback(false);
                    yield break;
                }
                else
                {
                    // WE got the pvsConfig
                    pvsConfig = JsonUtility.FromJson<PVSConfig>(webRequest.downloadHandler.text);
                    if(null!=pvsConfig)
                        pvsConfig.name = pvsConfig.eventName;
                    callback(null!=pvsConfig);
                }
            }
        }

        // check if the fixtureIds from CKDTree match the ones in the modelDict
        // both directions, tree can have more, scene can have more
        // if missmatch
        // return false to shutdown the pvs engine...
        private bool ReWireObjectIds(CKDTree tree)
        {

            // easiest case, fixtureid
            if(tree.fixtureIdDict.Count != modelDict.Count)
            {
                Debug.LogWarning("PVSRuntime: WARNING - cKdTree not combatible with current scene!");
                return false;
            }

            // convert fixtureIds to current objectIds
            bool differentMap = false;
            Dictionary<string, ushort> objId2FixId = new Dictionary<string, ushort>();
            List<string> missingInTree = new List<string>();

            foreach (var modadap in modelDict)
            {
                string fxId = modadap.Value.FixtureId();
                ushort oId = (ushort)modadap.Value.ObjectId();
                objId2FixId.Add(fxId, oId);
                if (!tree.fixtureIdDict.ContainsValue(fxId))
                {
                    Debug.LogWarning("PVSRuntime: WARNING - fixtureId "+ fxId+" not present in cKdTree");
                    missingInTree.Add(fxId);
                }

                // check if it is in any way different
                if (!tree.fixtureIdDict.ContainsKey(oId))
                    differentMap = true;
                else if (tree.fixtureIdDict[oId] != fxId)
                    differentMap = true;
            }

            if (missingInTree.Count > 0)
            {
                Debug.LogWarning("PVSRuntime: WARNING - cKdTree not combatible with current scene!");
                return false;
            }

            if(differentMap)
            {
                Debug.LogWarning("PVSRuntime rewireing cKdTree!");
                // traverse the nodes.
                var leafNodes = tree.GetLeafNodes();
                foreach(var node in leafNodes)
                {
                    // replace the objectIds from the node
                    for(int i=0; i< node.objectIDs.Count;i++)
                    {
                        // we know the objecIds of the tree / leaf node
                        // we know the fixtureId from that node given the dict in the tree
                        // we know the object ids of the model now because we the dict objId2FixId, which is current. project leaf node objectIds accordingly.
                        ushort st = node.objectIDs[i];
                        node.objectIDs[i] = objId2FixId[tree.fixtureIdDict[st]];
                    }
                }
            }

            return true;
        }

        // check if we have some file on disk having the same md5 sum as stated in the pvsConfig file
        public class MD5info
        {
            public string md5 { get; set; }
            public string filename { get; set; }

            /// <summary>
            /// The url path is escaped and '%' signs are stripped, the ".bin" extension is removed,
            /// and the text is split at the last '-'. For example, ".../tree-abc.bin" gives the
            /// path "/tree-abc.bin", which escapes to "2Ftree-abc.bin", so filename is "2Ftree" and
            /// md5 is "abc". Throws when there is no '-'.
            /// </summary>
            public static MD5info createFromUrl(string url)
            {
                // Extract the last part of the absolute URL path
                string escapedUrl = new Uri(url).AbsolutePath;

                // Replace characters that are not allowed in filenames with an empty string
                string filename = Uri.EscapeDataString(escapedUrl).Replace("%", "");

                string pvsCFileExtension = PVSConfig.pvsCFileExtension;
                if (filename.EndsWith(pvsCFileExtension))
                {
                    filename = filename.Substring(0, filename.Length - pvsCFileExtension.Length);
                }

                // Find the last occurrence of the "-" character
                string separator = "-";
                int lastIndex = filename.LastIndexOf(separator);

                if (lastIndex == -1)
                {
                    throw new ArgumentException("Input string does not contain " + separator);
                }

                // Extract the words before and after the last occurrence of "-"
                string wordBeforeLastSeparator = filename.Substring(0, lastIndex);
                string wordAfterLastSeparator = filename.Substring(lastIndex + separator.Length);
                return new MD5info { md5 = wordAfterLastSeparator, filename = wordBeforeLastSeparator };
            }
        }
        /// <summary>
        /// A cache hit requires the first line of the .md5 file to equal the md5 taken from the url
        /// exactly. diskCachePath is joined to file names without a separator, so it has to end
        /// with one.
        /// </summary>
        private bool CheckMD5OnDisk(MD5info info)
        {
            // Check if we can store anything at all to disk
            if (diskCachePath == "")
                return false;

            // check if a file exists in the disk cache path
            string md5Path = diskCachePath + info.filename + ".md5";
            if (System.IO.File.Exists(md5Path))
            {
                using (StreamReader reader = File.OpenText(md5Path))
                {
                    string line = reader.ReadLine();
                    if (null != line && line == info.md5)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads the tree for one cell from the cache or the network, then starts the load for the
        /// next cell with a tree url. If a download fails or cannot be deserialized, the chain
        /// stops and StartPVS never runs.
        /// </summary>
        IEnumerator LoadCKDTreeFromUrlRecursive(string url, int pvsCellId)
        {
            MD5info info = MD5info.createFromUrl(url);
            string ckdTreeOnDisk = diskCachePath + info.filename + PVSConfig.pvsCFileExtension;

            if (CheckMD5OnDisk(info) && System.IO.File.Exists(ckdTreeOnDisk))
            {
                // Just read binary data from disk
                Debug.Log("PVSRuntime LoadCKDTreeFromUrlRecursive using cache and reading "+ ckdTreeOnDisk);
                CKDTree ckdTree = KDTreeSerializer.DeserializeC(System.IO.File.ReadAllBytes(ckdTreeOnDisk));
                if (null != ckdTree)
                {
                    // re-correlate the fixtureIds with the objectids in the scene.
                    if (false == ReWireObjectIds(ckdTree))
                    {
                        ShutDown();
                        yield break;
                    }

                    pvsConfig.pvsCells[pvsCellId].cKDTreeId = pvsCellId;
                    cKDTreeDict.Add(pvsCellId, ckdTree);
                    int nexCKDTreeCellId = GetNextPVSCellIdWithPvsCFileUrl(pvsCellId + 1);
                    if (-1 == nexCKDTreeCellId)
                        StartPVS(); // no ckd tree needed to be loaded... start the pvs runtime here
                    else
                        StartCoroutine(LoadCKDTreeFromUrlRecursive(pvsConfig.pvsCells[nexCKDTreeCellId].pvsCFileUrl, nexCKDTreeCellId));
                }

            }
            else
            {
                Debug.Log("PVSRuntime LoadCKDTreeFromUrlRecursive requesting " + url);
                using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
                {
                    if ("" != pvsDataAuthString)
                    {
                        webRequest.SetRequestHeader("AUTHORIZATION", pvsDataAuthString);
                    }
                    // Request and wait for the desired page 
                    yield return webRequest.SendWebRequest();
                    if (webRequest.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError("PVSRuntime: ERROR - requesting " + url + " " + webRequest.error);
                        yield break;
                    }
                    else
                    {
                        CKDTree ckdTree = KDTreeSerializer.DeserializeC(webRequest.downloadHandler.data);
                        if (null != ckdTree)
                        {
                            // re-correlate the fixtureIds with the objectids in the scene.
                            if (false == ReWireObjectIds(ckdTree))
                            {
                                ShutDown();
                                yield break;
                            }

                            // - store the file pero md5 sum to disk: <fileName in url >.bin and <filename>.md5
                            if (diskCachePath != "")
                            {
                                // The .md5 file is written after the tree file, so an interrupted
                                // write leaves no matching checksum and the tree is downloaded
                                // again.
                                File.WriteAllBytes(ckdTreeOnDisk, webRequest.downloadHandler.data);
                                File.WriteAllText(diskCachePath + info.filename + ".md5", info.md5);
                            }

                            // add it to the tree dictionary
                            pvsConfig.pvsCells[pvsCellId].cKDTreeId = pvsCellId;
                            cKDTreeDict.Add(pvsCellId, ckdTree);
                            // PVS found recursivly ... do the next coroutine
                            int nexCKDTreeCellId = GetNextPVSCellIdWithPvsCFileUrl(pvsCellId + 1);
                            if (-1 == nexCKDTreeCellId)
                                StartPVS(); // no ckd tree needed to be loaded... start the pvs runtime here
                            else
                                StartCoroutine(LoadCKDTreeFromUrlRecursive(pvsConfig.pvsCells[nexCKDTreeCellId].pvsCFileUrl, nexCKDTreeCellId));
                        }
                    }
                }
            }
        }


        //----------------------------------------
        // Serialized class structure from endpoint
        [Serializable]
        public class PVSConfig
        {
            public string version = "";
            public List<string> prefixes = new List<string>(); // fixtuereIds or other identifier to describe the objects
            public List<ushort> objectIds = new List<ushort>(); // list does not represent the files content yet, but it should represent the runtime contents
            public List<PVSCell> pvsCells = new List<PVSCell>();
            public string name = "";
            public string eventName = "nullCell"; // if the user is not within any cell, the name will be the eventName
            public static string pvsCFileExtension = ".bin";
            [Serializable]
            public class PVSCell
            {
                public string pvsCFileUrl = "";
                public int cKDTreeId = -1;
                public List<string> prefixes = new List<string>(); // fixtuereIds or other identifier to describe the objects
                public Vector3 bbxMin = new Vector3(-.5f, -.5f, -0.5f);
                public Vector3 bbxMax = new Vector3(0.5f, 0.5f, 0.5f);
                public Vector3 position = Vector3.zero;
                public Vector3 rotation = Vector3.zero;
                public Vector3 scale = Vector3.one; 
                public List<ushort> objectIds = new List<ushort>(); // list does not represent the files content yet, but it should represent the runtime contents
                public bool typeInside = true;
                public bool reconstruct;
                public string name = "defaultNameOfPVSCell";
                public string eventName = "defaultEventNameOfPVSCell";
                public float extent = 10f; // defines up to which extent KDNodes without a parent node are created into the scene
                public List<string> blackList = new List<string>();
                public List<string> whiteList = new List<string>();
                public Vector3 Center() { return (bbxMin + bbxMax) * 0.5f; }
                public Vector3 Scale() { return (bbxMax - bbxMin); }

                /// <summary>
                /// With typeInside the test uses strict bounds, so points on a face count as
                /// outside. With typeInside false the cell is the space outside the box.
                /// </summary>
                public bool Contains(Vector3 position)
                {
                    if (typeInside)
                    {
                        return (position.x > bbxMin.x && position.y > bbxMin.y && position.z > bbxMin.z &&
                            position.x < bbxMax.x && position.y < bbxMax.y && position.z < bbxMax.z);
                    }
                    else
                    {
                        return (position.x < bbxMin.x || position.y < bbxMin.y || position.z < bbxMin.z ||
                            position.x > bbxMax.x || position.y > bbxMax.y || position.z > bbxMax.z);
                    }
                }
            }
            public void Dump()
            {
                Debug.Log("PVSConfig:");
                string objids = "objectIds:";
                foreach (var a in objectIds)
                    objids += a + " ";
                Debug.Log(objids);

                Debug.Log("PVSCells: ");
                foreach (var pvscell in pvsCells)
                {
                    Debug.Log("pvsCFileUrl: " + pvscell.pvsCFileUrl);
                    Debug.Log("cKDTreeId: " + pvscell.cKDTreeId);
                    Debug.Log("typeInside: " + pvscell.typeInside);
                    Debug.Log("name: " + pvscell.name);
                    string pre = "prefixes: ";
                    foreach (var a in pvscell.prefixes)
                        pre += a + ", ";
                    Debug.Log(pre);
                    string ids = "objectIds: ";
                    foreach (var a in pvscell.objectIds)
                        ids += a + ", ";
                    Debug.Log(ids);
                }
            }
        }

        /// <summary>
        /// Returns the first index at or after the argument whose cell has a non-empty tree url, or
        /// -1 if there is none.
        /// </summary>
        int GetNextPVSCellIdWithPvsCFileUrl(int potentialNextCellId)
        {
            for (; potentialNextCellId < pvsConfig.pvsCells.Count; potentialNextCellId++)
                if (pvsConfig.pvsCells[potentialNextCellId].pvsCFileUrl != "")
                    return potentialNextCellId;
            return -1;
        }
    }
}
