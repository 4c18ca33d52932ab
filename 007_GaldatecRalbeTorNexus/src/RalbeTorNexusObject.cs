/*
 * Loads one multiresolution mesh, streams its nodes through a cache and shows the selected nodes
 * as child GameObjects, each holding triangle ranges of one node. Start opens `url` through
 * `Open`, which sizes the matrix arrays, derives the disk cache paths, creates `nodeTransform` and
 * a mesh component and opens the mesh asynchronously. `OnOpenMesh` then adds the cache component,
 * builds `mat` and fires `onLoaded`. An external traverser calls `updateTraversalCamera`, then the
 * `...FromTraverser` insert and expand methods against a shared queue and budgets, then
 * `renderNodesFromTraverser` and `configureGameObjectsNew`, and `updateCacheFromTraverser` to drop
 * evicted nodes. `activePatchesNew` is the state shared by all of these, and the `Material*`
 * setters write to `mat` and to every patch renderer in it.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;


namespace Galdatec.RalbeTorNexus
{
/// <summary>
/// `Initialize` must run before `Start`, because `Open` asks the loader for a licence and
/// `OnOpenMesh` and the cache updates call back into it.
/// </summary>
public class RalbeTorNexusObject : MonoBehaviour
{
  /// <summary>
  /// Carries this component's GameObject. `OnOpenMesh` invokes it on success (`onLoaded`) and
  /// `Close` invokes it last (`onToBeDestroyed`).
  /// </summary>
  public class GameObjectEvent : UnityEvent<GameObject> {}

  /// <summary>
  /// Render payload for one node, built by `renderNodesFromTraverser`. `nodePatchList` holds index
  /// ranges (three indices per triangle), and `patchIsNode` is set when one range spans every face
  /// of node `n`.
  /// </summary>
  public class NodePatches {
    public uint n;
    public bool patchIsNode;
    public List<RalbeTorNexusNodePatches.PatchRange> nodePatchList = new List<RalbeTorNexusNodePatches.PatchRange>();
  }

  public GameObjectEvent onLoaded = new GameObjectEvent();
  public GameObjectEvent onToBeDestroyed = new GameObjectEvent();
 
  public bool debugInsertAllRoots = true;

  public uint currentNodeId = 0;

  public int objectId = 0;

  /// <summary>
  /// When true, `renderNodesFromTraverser` drops a node whose bounding sphere, with its tight
  /// radius multiplied by `internalFrustumCullingScale`, lies outside the frustum or behind an
  /// active clipping plane.
  /// </summary>
  public bool internalFrustumCulling = true;

  public float internalFrustumCullingScale = 2;


  /// <summary>
  /// Copied into the cache in `OnOpenMesh` and used only there.
  /// </summary>
  public float forceFreeCachePercentage = 0.8f;

  /// <summary>
  /// In `nodeErrorNew` a value above 1 multiplies distance by base^distance, so error falls faster
  /// with distance. For example, base 1.1 at distance 10 gives 10 × 2.59 ≈ 25.9. Values of 1 or
  /// below leave distance linear.
  /// </summary>
  public float nonLinearErrorBase = 1.0f;

  /// <summary>
  /// When true, the insert and expand methods stop dropping nodes whose error is below
  /// `currentError`.
  /// </summary>
  public bool ignoreErrorMetric = false;

  public bool wantsToBeRendered = true;

  public bool wantsToBeTraversed = true;

  /// <summary>
  /// Mean of `nexusMesh.errors` over the nodes emitted by the last `renderNodesFromTraverser`. It
  /// stays 0 when none were emitted.
  /// </summary>
  public float averageError = 0;

  /// <summary>
  /// `totalBytesUsed` is copied from the cache in `updateCache`. `totalBytesSelected` accumulates
  /// node sizes accepted by `expandNodeNew`.
  /// </summary>
  public ulong totalBytesUsed = 0;
  ulong totalBytesSelected = 0;

  /// <summary>
  /// Holds the value returned by the last cache update and stays -1 until the first one.
  /// </summary>
  public float lasterror = -1;


  public int renderBudget = 0;

  /// <summary>
  /// A face budget for `expandNodeNew`. 0 turns the check off.
  /// </summary>
  public int primitiveBudget = 0;

  /// <summary>
  /// When non-empty, it is set as the material's `RenderType` override tag in `OnOpenMesh`.
  /// </summary>
  public string replacementShaderRenderType = "";
  /// <summary>
  /// `Start` opens this only when it is non-empty. A non-empty `urlSpecular` gives specular data
  /// its own cache directory, turns `usePBR` on in patches and enables `_METALLICGLOSSMAP`.
  /// </summary>
  public string url = "";
  public string urlSpecular = "";




  public string urlTextureRes = "";
  public string shaderName = "";

  /// <summary>
  /// When set, it replaces the object name as the cache subdirectory, and specular data goes under
  /// `guuid/sec/`.
  /// </summary>
  public string guuid = "";
  /// <summary>
  /// -1 leaves the shader's value untouched. `OnOpenMesh` writes only values above -1.
  /// </summary>
  public float metallic = -1;
  public float smoothness = -1;
  public float emissive = -1;


  public bool cutIn = false;

  public bool cutOut = false;


  public int debugVerbose = 0;
  public string authString = "";
  public bool useSignature = true;

  public bool useNormals = true;

  public bool castShadow = true;

  public bool receiveShadow = true;

  /// <summary>
  /// Only when true does `nexusMesh.Initialize` receive the disk cache paths. Otherwise it gets
  /// empty strings.
  /// </summary>
  public bool cacheIndex = false;

  public bool cacheHeader = true;

  public bool isMaster = false;

  public bool requestNodes = true;

  public float targetError = 5.0f;

  /// <summary>
  /// Lower bound on the distance used in `nodeErrorNew`. It keeps the divisor positive when the
  /// viewer is inside a node's sphere or behind it.
  /// </summary>
  public float errorNearPlane = 0.01f;


  /// <summary>
  /// The cast to ulong comes before the multiplication, giving 104,857,600 bytes.
  /// </summary>
  public ulong maxCacheSizeBytes = (ulong)100 * 1024 * 1024;

  public int maxPending = 1;

  public string diskCachePath = "";
  public string diskCachePathSpecular = "";
  public string layer = "";

  public string gameObjectName = "";

  /// <summary>
  /// When this is null, `updateTraversalCamera` logs an error and falls back to `Camera.main`.
  /// </summary>
  public Camera cam = null;


  /// <summary>
  /// The same three values go to `nodeTransform` and to every patch GameObject. The model space
  /// used for traversal therefore matches the rendered geometry.
  /// </summary>
  public Vector3 nodePosition = new Vector3(0.0f, 0.0f, 0.0f);
  public Vector3 nodeRotation = new Vector3(0.0f, 180.0f, 0.0f);
  public Vector3 nodeScale = new Vector3(1.0f, 1.0f, -1.0f);

  public bool useTangents = false;

  public bool interleaved = false;

  public bool useFloatUVs = false;

  public bool onlyShadow = false;

  public int mipMapCount = 0; // only download this many miplevels from local and potentially remote cache

  /// <summary>
  /// Planes are held in `nodeTransform`'s model space after conversion by `UpdateClippingPlanes`,
  /// and are tested against model-space node spheres in `isVisibleNew`.
  /// </summary>
  public List<ClippingPlane> clippingPlanes = new List<ClippingPlane>();
  /// <summary>
  /// An empty child created in `Open`. Its matrices supply the model-to-world transform for the
  /// view matrix, the bounding sphere and the clipping plane conversion.
  /// </summary>
  GameObject                                nodeTransform = null;
  Material                                  mat = null;

  public RalbeTorNexusMesh                      nexusMesh;
  public RalbeTorNexusCache                     nexusCache;
  /// <summary>
  /// Per-node flag indexed by node id. Insert methods set it to 1, and children with a nonzero flag
  /// are not queued again.
  /// </summary>
  public byte[]                             visited;
  RalbeTorPriorityQueue                         visitQueue;

  /// <summary>
  /// Running face count of nodes accepted by `expandNodeNew`.
  /// </summary>
  public uint primitiveSize = 0;
  /// <summary>
  /// Error threshold: any node other than the root (id 0) whose error is below it is neither queued
  /// nor expanded.
  /// </summary>
  public float currentError;
  public int rendered;
  public int nodesRendered;
  public int rootsVisible;

  public bool asyncUpload;
  public int asyncUploadSliceSizeKBs;
  public bool asyncUploadAutoCalibrate;
  public float asyncUploadAutoCalibrateIntervalSec;
  public bool enableHybridUpload;

  /// <summary>
  /// Filled by `renderNodesFromTraverser`, then consumed and cleared by `configureGameObjectsNew`.
  /// </summary>
  public Dictionary<uint, NodePatches> patchesToRenderNew = new Dictionary<uint, NodePatches>();
  /// <summary>
  /// Maps node id to its patch GameObject. Hidden nodes stay in the map but are deactivated.
  /// Entries leave it only in the cache updates or in `Close`.
  /// </summary>
  Dictionary<uint, GameObject>         activePatchesNew = new Dictionary<uint, GameObject>();
  public HashSet<uint>                 nodesToBeRendered = new HashSet<uint>();


  /// <summary>
  /// True only when the node has a GameObject and that GameObject is itself active. The expand
  /// methods use this to keep counting faces of shown nodes that fall outside the frustum.
  /// </summary>
  bool isNodeActiveAndRendered(uint n){ if (!activePatchesNew.ContainsKey(n)) return false; return  activePatchesNew[n].activeSelf; }

  bool isNodeActive(uint n){ if (!activePatchesNew.ContainsKey(n)) return false; return  true; }


  RalbeTorNexusObjectLoader                     nexusObjectLoader;
  public RalbeTorNexusObjectConfig.ObjectDraggingSettings   objectDraggingSettings;


  //temporary gl matrices for traversal
  float[] projectionMatrix;


  /// <summary>
  /// Column-major 4x4 arrays allocated in `Open`. `planes` holds six (a, b, c, d) planes,
  /// `viewport` is (x, y, width, height), and `viewpoint` is the camera position in model space
  /// with w = 1.
  /// </summary>
  float[] modelView;
  float[] modelViewInv;
  float[] modelViewProj;
  float[] modelViewProjInv;
  float[] planes;
  float[] viewport;
  float[] viewpoint;
  /// <summary>
  /// Model units per pixel at unit distance, computed in `updateView` and used as a divisor in
  /// `nodeErrorNew`.
  /// </summary>
  float currentResolution;

  public void Initialize(RalbeTorNexusObjectLoader nol){
    nexusObjectLoader = nol;
  }

  /// <summary>
  /// Nothing loads from here when `url` is empty, and `mat`, `nexusMesh` and the arrays stay unset.
  /// </summary>
  void Start(){;
    if (url != "") {
      Open(url);
    }
   }


  /// <summary>
  /// Returns false before `OnOpenMesh` has built `mat`. Otherwise it sets `mat`, then every shared
  /// material of every patch renderer, including inactive ones, so the value reaches whatever
  /// instances those renderers hold.
  /// </summary>
  public bool MaterialSetColor(string name, Color value){
    if (null == mat)
      return false;

    mat.SetColor(name, value);
    foreach (var p in activePatchesNew){

      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();

      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].SetColor(name, value);
    }
    return true;
  }

  /// <summary>
  /// Same pattern as `MaterialSetColor`, for an override tag.
  /// </summary>
  public bool MaterialSetOverrideTag(string tag, string value){
    if (null == mat)
      return false;

    mat.SetOverrideTag(tag, value);
    foreach (var p in activePatchesNew){

      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();

      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].SetOverrideTag(tag, value);
    }
    return true;
  }


  /// <summary>
  /// Same pattern as `MaterialSetColor`, for a vector property.
  /// </summary>
  public bool MaterialSetVector4(string name, Vector4 value){
    if (null == mat)
      return false;

    mat.SetVector(name, value);
    foreach (var p in activePatchesNew){

      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();

      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].SetVector(name, value);
    }
    return true;
  }

  /// <summary>
  /// Same pattern as `MaterialSetColor`, for a vector array.
  /// </summary>
  public bool MaterialSetVector4Array(string name, Vector4[] values){
    if (null == mat)
      return false;

    mat.SetVectorArray(name, values);
    foreach (var p in activePatchesNew){

      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();

      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].SetVectorArray(name, values);
    }
    return true;
  }

  /// <summary>
  /// Same pattern as `MaterialSetColor`, for a float property.
  /// </summary>
  public bool MaterialSetFloat(string name, float value){
    if (null == mat)
      return false;

    mat.SetFloat(name, value);
    foreach (var p in activePatchesNew){
      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();
      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].SetFloat(name, value);
    }
    return true;
  }

  /// <summary>
  /// Same pattern as `MaterialSetColor`, for a float array.
  /// </summary>
  public bool MaterialSetFloatArray(string name, float[] values){
    if (null == mat)
      return false;

    mat.SetFloatArray(name, values);
    foreach (var p in activePatchesNew){

      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();

      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].SetFloatArray(name, values);
    }
    return true;
  }

  /// <summary>
  /// Same pattern as `MaterialSetColor`, for an int property.
  /// </summary>
  public bool MaterialSetInt(string name, int value){
    if (null == mat)
      return false;

    mat.SetInt(name, value);
    foreach (var p in activePatchesNew){

      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();

      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].SetInt(name, value);
    }
    return true;
  }

  /// <summary>
  /// Same pattern as `MaterialSetColor`, enabling a shader keyword.
  /// </summary>
  public bool MaterialEnableKeyword(string value){
    if (null == mat)
      return false;

    mat.EnableKeyword(value);
    foreach (var p in activePatchesNew){

      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();

      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].EnableKeyword(value);
    }
    return true;
  }


  /// <summary>
  /// Same pattern as `MaterialSetColor`, disabling a shader keyword.
  /// </summary>
  public bool MaterialDisableKeyword(string value){
    if (null == mat)
      return false;

    mat.DisableKeyword(value);
    foreach (var p in activePatchesNew){

      MeshRenderer m = p.Value.GetComponent<RalbeTorNexusNodePatches>().GetMeshRenderer();

      for (uint i = 0; i < m.sharedMaterials.Length; i++)
        m.sharedMaterials[i].DisableKeyword(value);
    }
    return true;
  }

  /// <summary>
  /// The modelview is `worldToCamera × nodeTransform.localToWorld`, so the frustum planes and
  /// viewpoint land in the model space of the node spheres. It needs `Open` to have run, since
  /// `nodeTransform` and the arrays are created there.
  /// </summary>
  public void updateTraversalCamera(){
    if (null == cam) {
      Debug.LogError("RalbeTorNexusObject.updateTraversalCamera(): ERROR - null == cam -> using Camera.main");
      cam = Camera.main;
    }

    float[] viewport = new float[]{0,0, cam.pixelWidth, cam.pixelHeight};
    updateView(viewport,
        RalbeTorMathUtils.MatrixToArray(cam.projectionMatrix),
        RalbeTorMathUtils.MatrixToArray(cam.worldToCameraMatrix * nodeTransform.transform.localToWorldMatrix));
  }

  // creates a game object for each patch and populates it with associated vertex/index-buffers.
  public void configureGameObjectsNew() {
    // visible nodes
    if (patchesToRenderNew.Count > 0) {
      // Each node gets a GameObject created or reconfigured, and is then activated.
      foreach (var kv in patchesToRenderNew) { // n = nodes to render
        // create it, if not exists, and setup stuff
        if (!activePatchesNew.ContainsKey(kv.Key)) {
          // The name records node id, `patchIsNode` and range count. It is set only at creation
          // and not refreshed by `ConfigureFast`.
          GameObject g = new GameObject("Node" + kv.Key.ToString() + kv.Value.patchIsNode.ToString() + "PatchCount" + kv.Value.nodePatchList.Count.ToString());

          g.transform.parent = transform;
          g.transform.localPosition = nodePosition;
          g.transform.localEulerAngles = nodeRotation;
          g.transform.localScale = nodeScale; 

          if (layer != "")
            g.layer = LayerMask.NameToLayer(layer);

          RalbeTorNexusNodePatches part = g.AddComponent<RalbeTorNexusNodePatches>();
          part.nexusNode = nexusCache.getNode(kv.Key);
          part.objectId = objectId;
          part.metallic = metallic;
          part.smoothness = smoothness;
          part.usePBR = urlSpecular != "";
          part.castShadow = castShadow;
          part.receiveShadow = receiveShadow;
          part.onlyShadow = onlyShadow;
          part.useFloatUVs = useFloatUVs;
          // Passes the index ranges, the whole-node flag and `mat`, plus the negation of
          // `hasTexture` for the node.
          part.SetupFast(kv.Value.nodePatchList, kv.Value.patchIsNode, useNormals, useTangents, mat, debugVerbose, !part.nexusNode.hasTexture, interleaved);
          activePatchesNew.Add(kv.Key, g);
        }
        // if it exists already -> update 
        else {
          // An existing GameObject is reused, and only its ranges are replaced.
          activePatchesNew[kv.Key].GetComponent<RalbeTorNexusNodePatches>().ConfigureFast(kv.Value.nodePatchList, kv.Value.patchIsNode);
        }
        activePatchesNew[kv.Key].SetActive(true);
      }
    }
    // Hides every node not in this batch. It stays in `activePatchesNew`, so showing it again
    // needs only `ConfigureFast`.
    foreach (var kv in activePatchesNew) {
      if (! patchesToRenderNew.ContainsKey(kv.Key)) {
        activePatchesNew[kv.Key].SetActive(false);
      }
    }

    // Emptied here so the next batch starts fresh. `renderNodesFromTraverser` also clears it on
    // entry.
    patchesToRenderNew.Clear();
  }


  // number of nodes to be downloaded / to be removed. zero if application can continue
  public int GetNumPending() {
    // 0 until `OnOpenMesh` has created the cache.
    if (null == nexusCache) return 0;
    return nexusCache.pending;
  }

  public float GetLastError() {
    return lasterror;
  }


  // open a nexus file (only mesh and general infos (urlSpecular can be "" then)
  bool Open(string url){
    // When unlicensed, nothing is allocated and `mat` stays null, so `isReady` stays false.
    if(!nexusObjectLoader.IsLicensed()){
      return false;
    }

    projectionMatrix   = new float[16];
    modelView          = new float[16];
    modelViewInv       = new float[16];
    modelViewProj      = new float[16];
    modelViewProjInv   = new float[16];
    planes             = new float[24];
    viewport           = new float[4];
    viewpoint          = new float[4];

    // For example, url ".../bunny.nxs" with `onlyShadow` set and no `gameObjectName` renames the
    // GameObject to "bunny_onlyShadow".
    name = gameObjectName != "" ? gameObjectName : Path.GetFileNameWithoutExtension(url) + (onlyShadow ? "_onlyShadow" : "") ;

    // The specular path is derived from `diskCachePath` before that field gets its own suffix.
    // Otherwise it would nest inside it. With "C:/cache/" and guuid "abc" it becomes
    // "C:/cache/abc/sec/" and the main path "C:/cache/abc/". Plain concatenation means
    // `diskCachePath` must end with a separator, and an empty path stays empty.
    if (urlSpecular != "") {
      if (guuid != "") {
        diskCachePathSpecular = diskCachePath;
        diskCachePathSpecular += diskCachePathSpecular != "" ? guuid + "/sec/" : "";
      } else {
        diskCachePathSpecular = diskCachePath;
        diskCachePathSpecular += diskCachePathSpecular != "" ? Path.GetFileNameWithoutExtension(urlSpecular) + "/" : "";
      }
    }
    if (guuid != "") {
      diskCachePath  += diskCachePath != "" ? guuid + "/" : "";
    } else {
      diskCachePath  += diskCachePath != "" ? name + "/" : "";
    }

    // Gets the same local position, rotation and scale as each patch GameObject.
    nodeTransform = new GameObject(name + "_nodeTransformDoNotTouch");
    nodeTransform.transform.parent = transform;
    nodeTransform.transform.localPosition = nodePosition;
    nodeTransform.transform.localEulerAngles = nodeRotation;
    nodeTransform.transform.localScale = nodeScale; 

    nexusMesh = gameObject.AddComponent<RalbeTorNexusMesh>();
    nexusMesh.hasTangents = this.useTangents;
    nexusMesh.interleaved = interleaved;
    nexusMesh.cacheHeader = cacheHeader;
    nexusMesh.Initialize(cacheIndex ? diskCachePath : "", cacheIndex ? diskCachePathSpecular : "");
    nexusMesh.useSignature = useSignature;
    // Opens asynchronously and returns before loading finishes. `OnOpenMesh` gets the outcome. The
    // last argument is true only when `mipMapCount` is 0.
    nexusMesh.openU(url, new System.Action<bool>(OnOpenMesh), authString, urlSpecular, urlTextureRes, mipMapCount == 0);

    return true;
  }

  /// <summary>
  /// On failure the loader removes the object and no cache or material is made. On success every
  /// cache setting is copied before the material is built.
  /// </summary>
  void OnOpenMesh(bool res){
    if (!res) {
      Debug.LogError("RalbeTorNexusObject could not init : " + res.ToString() + " going to be removed " + gameObject.name);
      nexusObjectLoader.RemoveNexusObject(gameObject);
      return;
    }

    nexusCache = gameObject.AddComponent<RalbeTorNexusCache>();
    nexusCache.Initialize(nexusMesh, maxPending, diskCachePath, diskCachePathSpecular);
    nexusCache.mipMapCount = mipMapCount;
    nexusCache.onlyShadow = onlyShadow;
    nexusCache.debugVerbose = debugVerbose;
    nexusCache.forceFreeCachePercentage = forceFreeCachePercentage;
    nexusCache.asyncUploadSliceSizeKBs = asyncUploadSliceSizeKBs;
    nexusCache.asyncUpload = asyncUpload;
    nexusCache.asyncUploadAutoCalibrateIntervalSec = asyncUploadAutoCalibrateIntervalSec;
    nexusCache.asyncUploadAutoCalibrate = asyncUploadAutoCalibrate;
    nexusCache.isMasterCache = isMaster;
    nexusCache.nexusObject = this;
    nexusCache.calculateTangents = useTangents;
    nexusCache.useFloatUVs = useFloatUVs;
    mat = new Material(Shader.Find(shaderName));
    mat.enableInstancing = true;
    if ("" != replacementShaderRenderType)
      mat.SetOverrideTag("RenderType", replacementShaderRenderType);

    // The `objectId` property is written only when nonzero.
    if (objectId != 0)
      mat.SetInt("objectId", objectId);

    // for all geometry
    if(metallic > -1)
      mat.SetFloat("_Metallic", metallic);

    if(smoothness > -1)
      mat.SetFloat("_Smoothness", smoothness);

    if(emissive > -1)
      mat.SetFloat("_Emissive", emissive);

    // vertex texture
    if (urlSpecular != "") {
      mat.EnableKeyword("_METALLICGLOSSMAP");
    }

    // Fired once `nexusCache` and `mat` both exist, so listeners may call the material setters.
    onLoaded.Invoke(gameObject);
  }


  /// <summary>
  /// Frees each patch node's CPU and GPU data before destroying its GameObject, then empties the
  /// map. The mesh and cache components and `mat` are left in place. `cleanUp` additionally unloads
  /// unused assets.
  /// </summary>
  public void Close(bool cleanUp){
    Destroy(nodeTransform);
    foreach (var g in activePatchesNew) {
      g.Value.SetActive(false);
      RalbeTorNexusNodePatches p = g.Value.GetComponent<RalbeTorNexusNodePatches>();

      p.nexusNode.freeCPU(debugVerbose);
      p.nexusNode.freeGPU(asyncUpload, debugVerbose);
      Destroy(g.Value);
    }

    activePatchesNew.Clear();

    if (cleanUp)
      Resources.UnloadUnusedAssets();

    StopAllCoroutines();

    onToBeDestroyed.Invoke(gameObject);
  }


  public bool isReady() {
    // nexusCache can be empty, when mesh is available, but no texture!
    return nexusMesh != null && nexusMesh.isReady && mat != null;
  }


  public void SetInternalFrustumCulling(bool onOff){
    internalFrustumCulling = onOff;
  }

  public bool GetInternalFrustumCulling(){
    return internalFrustumCulling;
  }

  /// <summary>
  /// With hybrid upload the cache navigates while requests are off, and otherwise never. In async
  /// mode the call returns after that step and leaves `requestNodes` unchanged.
  /// </summary>
  public void SetRequestNodes(bool onOff){
    // used for the traversal optimization (only for non asyncUpload)
    if (null != nexusCache) {
      nexusCache.isNavigating = enableHybridUpload ? (!onOff) : false;
    }

    if (asyncUpload) {
      if (debugVerbose == 1) Debug.LogWarning("RalbeTorNexusObject:SetRequestNodes() -> not setting, since in async mode");
      return;
    }
    requestNodes = onOff;
  }

  /// <summary>
  /// Returns the mesh sphere in world space, or null when there is no mesh or sphere. The radius
  /// uses the largest signed scale component, so the default scale (1, 1, -1) gives a factor of 1.
  /// </summary>
  public Sphere getBoundingSphere(){
    var bs = nexusMesh?.getBoundingSphere();
    if (bs != null) {
      Sphere resSphere = new Sphere();
      var t = nodeTransform.transform;
      resSphere.center = t.TransformPoint(bs.center);
      var s = t.lossyScale;
      resSphere.radius = bs.radius * Mathf.Max(s.x, s.y, s.z); // only approximation, assume uniform scaling
      return resSphere;
    }
    return null;
  }

  /// <summary>
  /// Copies the inputs, forms P×MV and its inverse and the modelview inverse. The viewpoint is the
  /// inverse modelview's translation column (elements 12–14 in column-major order).
  /// </summary>
  void updateView(float[] viewport, float[] projection, float[] modelView){
    for (int i = 0; i < 16; ++i) {
      this.projectionMatrix[i] = projection[i];
      this.modelView[i] = modelView[i];
    }

    for (int i = 0; i < 4; ++i) {
      this.viewport[i] = viewport[i];
    }

    // Matrices and projection planes.
    RalbeTorMathUtils.matMul(this.projectionMatrix, this.modelView, ref this.modelViewProj);
    RalbeTorMathUtils.matInv(this.modelViewProj, ref this.modelViewProjInv);
    RalbeTorMathUtils.matInv(this.modelView,     ref this.modelViewInv);


    // Viewpoint in object coordinates (for error metric).
    this.viewpoint[0] = this.modelViewInv[12];
    this.viewpoint[1] = this.modelViewInv[13];
    this.viewpoint[2] = this.modelViewInv[14];
    this.viewpoint[3] = 1;

    // Symmetric planes.
    float[] mvp = this.modelViewProj;
    float[] mvpinv = this.modelViewProjInv;
    float[] planes = this.planes;
    // Each row holds one frustum plane as (a, b, c, d) built from the column-major MVP; a point is
    // inside when a*x + b*y + c*z + d >= 0.
    planes[ 0] = mvp[ 0] + mvp[ 3]; planes[ 1] = mvp[ 4] + mvp[ 7]; planes[ 2] = mvp[ 8] + mvp[11]; planes[ 3] = mvp[12] + mvp[15];  // Left
    planes[ 4] = -mvp[ 0] + mvp[ 3]; planes[ 5] = -mvp[ 4] + mvp[ 7]; planes[ 6] = -mvp[ 8] + mvp[11]; planes[ 7] = -mvp[12] + mvp[15];  // Right
    planes[ 8] = mvp[ 1] + mvp[ 3]; planes[ 9] = mvp[ 5] + mvp[ 7]; planes[10] = mvp[ 9] + mvp[11]; planes[11] = mvp[13] + mvp[15];  // Bottom
    planes[12] = -mvp[ 1] + mvp[ 3]; planes[13] = -mvp[ 5] + mvp[ 7]; planes[14] = -mvp[ 9] + mvp[11]; planes[15] = -mvp[13] + mvp[15];  // Top
    planes[16] = -mvp[ 2] + mvp[ 3]; planes[17] = -mvp[ 6] + mvp[ 7]; planes[18] = -mvp[10] + mvp[11]; planes[19] = -mvp[14] + mvp[15];  // Far
    planes[20] = mvp[ 2] + mvp[ 3]; planes[21] = mvp[ 6] + mvp[ 7]; planes[22] = mvp[10] + mvp[11]; planes[23] = mvp[14] + mvp[15];  // Near

    // Normalize.
    for (int i = 0; i < 24; i += 4)
    {
      // Dividing by the normal's length turns each plane value into a signed distance, which lets
      // `isVisibleNew` compare it directly with a sphere radius.
      float l = Mathf.Sqrt(planes[i] * planes[i] + planes[i + 1] * planes[i + 1] + planes[i + 2] * planes[i + 2]);
      planes[i    ] /= l;
      planes[i + 1] /= l;
      planes[i + 2] /= l;
      planes[i + 3] /= l;
    }

    // Approximation of projection scale.
    // The diff of two vectors transformed by the homogeneous inverse of the ModelViewProjection matrix.
    {
      // Unprojects the clip points (1,0,0,1) and (-1,0,0,1). `gx` and `gw` are their homogeneous w
      // values, and `projectionDiff` is the model-space width of the view at that depth.
      float gx =  mvpinv[ 3] + mvpinv[15];
      float gw = -mvpinv[ 3] + mvpinv[15];
      float tx = (mvpinv[ 0] + mvpinv[12]) / gx;
      float ty = (mvpinv[ 1] + mvpinv[13]) / gx;
      float tz = (mvpinv[ 2] + mvpinv[14]) / gx;
      float sx = (-mvpinv[ 0] + mvpinv[12]) / gw;
      float sy = (-mvpinv[ 1] + mvpinv[13]) / gw;
      float sz = (-mvpinv[ 2] + mvpinv[14]) / gw;

      float ddx = sx - tx;
      float ddy = sy - ty;
      float ddz = sz - tz;
      float projectionDiff = Mathf.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz);

      float wx = mvpinv[12] / mvpinv[15] - viewpoint[0];
      float wy = mvpinv[13] / mvpinv[15] - viewpoint[1];
      float wz = mvpinv[14] / mvpinv[15] - viewpoint[2];
      float distanceToCamera = Mathf.Sqrt(wx * wx + wy * wy + wz * wz);
      // Example: `projectionDiff` 2, distance 1 and width 1000 give 2 × 2 / 1 / 1000 = 0.004.
      currentResolution = 2.0f * projectionDiff / distanceToCamera / this.viewport[2];
    }
  }

  /// <summary>
  /// Nodes are marked visited even when dropped, so they are never retried in the same pass. The
  /// root always enters the queue, using its error as priority.
  /// </summary>
  void insertNodeNew(uint node) {
      visited[node] = 1;
      float err = nodeErrorNew(node, true);
      if (node > 0 && err < currentError && !ignoreErrorMetric) {
        return;
      }
      visitQueue.push((int)node, err);
  }

  void insertChildrenNew(uint node) {
    // `patches` holds three uints per patch, with the child node id first. The scan stops at the
    // first patch whose child is the sink.
    for (uint patch = nexusMesh.nfirstpatch[node]; patch < nexusMesh.nfirstpatch[node + 1]; ++patch) {
      uint child = nexusMesh.patches[patch * 3 + 0];
      if (child == nexusMesh.sink) {
        break;
      }
      if (visited[child] == 0)
        insertNodeNew(child);
    }
  }

  // create priority elements for priorityQueue (used in RalbeTorMultiNexusTraverser::scheduleNodesToBeRendered())
  public void insertNodeFromTraverser(uint node, int objectId, ref RalbeTorPriorityQueueMulti vQ, float rootErrorScale = 1){
      visited[node] = 1;
      // The scale applies before the threshold test and to the priority. For example, error 4 with
      // scale 2 becomes 8 and passes `currentError` 5.
      float err = rootErrorScale * nodeErrorNew(node, true);
      if (node > 0 && err < currentError && !ignoreErrorMetric) { // changed for objectChuncs
        return;
      }
      vQ.push(new RalbeTorPriorityQueueMulti.PayLoad((int)node, objectId), err);
  }


  // insert child node payloads to prio queue
  public void insertChildrenFromTraverser(uint node, int objectId, ref RalbeTorPriorityQueueMulti vQ, int visibilityRadiusVersion) {
    // Only unvisited children whose sphere passes `isVisibleNew` are queued.
    for (uint patch = nexusMesh.nfirstpatch[node]; patch < nexusMesh.nfirstpatch[node + 1]; ++patch) {
      uint child = nexusMesh.patches[patch * 3 + 0];
      if (child == nexusMesh.sink) {
        break;
      }
      float[] spheres = nexusMesh.nspheres;
      uint o = child * 5;
      // `visibilityRadiusVersion` picks which float of the child's five-float sphere record is the
      // radius. `nodeErrorNew` reads slot 3 or 4 from that record.
      if (visited[child] == 0 && isVisibleNew(spheres[o + 0], spheres[o + 1], spheres[o + 2], spheres[o + (uint)visibilityRadiusVersion])) {
        insertNodeFromTraverser(child, objectId, ref vQ);
      }
    }
  }

  /// <summary>
  /// Checks run in this order: error, triangle budget, load state, byte budget. A true result means
  /// the node is accepted. The face check uses &gt; before adding, so one node may overshoot. For
  /// example, 990 of 1000 plus 500 faces is accepted at 1490, and the next node is rejected.
  /// </summary>
  public bool expandNodeFromTraverser(uint node, float error, ulong maxCacheSizeBytesTraverser, uint maxTriangleBudgetTraverser, ref uint primitiveSizeTraverser, ref ulong totalBytesSelectedTraverser) {
      if (node > 0 && error < currentError && !ignoreErrorMetric) {// changed for objectChunks
        return false;
      }

      // check error before budget
      // this reflects the correct approx error for the traversal regarding the given nodes to be displayed

      if (maxTriangleBudgetTraverser != 0 && primitiveSizeTraverser > maxTriangleBudgetTraverser) {
        return false;
      }

      // A node not yet LOADED is rejected, so the traversal cannot descend below it.
      if (nexusMesh.status[node] != (byte)RalbeTorNexusMesh.NodeStatus.LOADED) {
        return false;
      }

      ulong nodeSize =  nexusCache.nodes[node].cpuGeometrySizeBytes + 
                        nexusCache.nodes[node].gpuGeometrySizeBytes +
                        nexusCache.nodes[node].gpuTextureSizeBytes;

      // A node's CPU geometry, GPU geometry and texture bytes all count. Bytes are charged even
      // for invisible nodes, while faces count only when the node is visible or currently shown.
      if (nodeSize + totalBytesSelectedTraverser > maxCacheSizeBytesTraverser) {
        return false;
      }

      totalBytesSelectedTraverser += nodeSize;

      // visible ?
      float[] spheres = nexusMesh.nspheres;

      uint o = node * 5;
      // not visible
      if (!isVisibleNew(spheres[o + 0], spheres[o + 1], spheres[o + 2], spheres[o + 4]) ){
        // modified since we want a lot of (not visible) nodes to exist in GPU memory
        // otherwise, it would also require frequent GPU uploads during non async upload mode
        if (isNodeActiveAndRendered(node)) {
          primitiveSizeTraverser = primitiveSizeTraverser + nexusMesh.nfaces[node];
        }
      // visible
     } else  {
        primitiveSizeTraverser = primitiveSizeTraverser + nexusMesh.nfaces[node];
     }

    return true;
  }

  /// <summary>
  /// Same rules as `expandNodeFromTraverser`, using this object's `primitiveBudget`,
  /// `maxCacheSizeBytes`, `primitiveSize` and `totalBytesSelected`.
  /// </summary>
  bool expandNodeNew(uint node, float error) {
      if (node > 0 && error < currentError && !ignoreErrorMetric) {
        return false;
      }

      // check error before budget
      // this reflects the correct approx error for the traversal regarding the given nodes to be displayed

      if (primitiveBudget != 0 && primitiveSize > primitiveBudget) {
        return false;
      }

      if (nexusMesh.status[node] != (byte)RalbeTorNexusMesh.NodeStatus.LOADED) {
        return false;
      }

      ulong nodeSize =  nexusCache.nodes[node].cpuGeometrySizeBytes + 
                        nexusCache.nodes[node].gpuGeometrySizeBytes +
                        nexusCache.nodes[node].gpuTextureSizeBytes;

      if (nodeSize + totalBytesSelected > maxCacheSizeBytes) {
        return false;
      }

      totalBytesSelected += nodeSize;

      // visible ?
      float[] spheres = nexusMesh.nspheres;

      uint o = node * 5;
      // not visible
      if (!isVisibleNew(spheres[o + 0], spheres[o + 1], spheres[o + 2], spheres[o + 4]) ){
        // modified since we want a lot of (not visible) nodes to exist in GPU memory
        // otherwise, it would also require frequent GPU uploads during non async upload mode
        if (isNodeActiveAndRendered(node)) {
          primitiveSize = primitiveSize + nexusMesh.nfaces[node];
        }
      // visible
     } else  {
        primitiveSize = primitiveSize + nexusMesh.nfaces[node];
     }

    return true;
  }


  // we need this here, since the traverser class is not be able to render (if error is high & renderObject is not inplace
  public float nodeErrorNew(uint n, bool tight) {
      // `tight` selects radius slot 4 instead of 3. Example: viewpoint 11 from the centre with
      // radius 1 gives distance 10, and error 0.5 at resolution 0.004 gives 0.5 / 0.04 = 12.5.
      float[] nSphere = nexusMesh.nspheres;
      float[] vPoint = viewpoint;
      uint o = n * 5;
      float sphereX = nSphere[o + 0];
      float sphereY = nSphere[o + 1];
      float sphereZ = nSphere[o + 2];
      float sphereR = nSphere[o + 3];
      if (tight) {
        sphereR = nSphere[o + 4];
      }
      // note that distance can be negative if the node is behind the observer.

      float vx = vPoint[0] - sphereX;
      float vy = vPoint[1] - sphereY;
      float vz = vPoint[2] - sphereZ;
      float distance = Mathf.Sqrt(vx * vx + vy * vy + vz * vz) - sphereR;

      // Also catches negative distances when the viewpoint is inside the sphere.
      if (distance < this.errorNearPlane) {
        distance = this.errorNearPlane;
      }

      if (nonLinearErrorBase > 1.0f){
        distance *= Mathf.Pow(nonLinearErrorBase, distance);
      }

      return nexusMesh.nerrors[n] / (currentResolution * distance);
  }

  /// <summary>
  /// Replaces the whole list. Positions go through `worldToLocal`, and normals through the inverse
  /// transpose of its 3x3 part, so they stay perpendicular under non-uniform scale.
  /// </summary>
  public void  UpdateClippingPlanes(List<ClippingPlane> cps) {
    Matrix4x4 transMat = nodeTransform.transform.worldToLocalMatrix;
    Matrix3x3 normalMat = Matrix3x3.Transpose(Matrix3x3.Inverse(new Matrix3x3(transMat)));

    clippingPlanes.Clear();
    foreach(ClippingPlane cp in cps) {
        Vector3 newPos = transMat * new Vector4(cp.position.x, cp.position.y, cp.position.z, 1);
        Vector3 newNormal = normalMat * cp.normal;
        clippingPlanes.Add(new ClippingPlane(newPos, newNormal));
    }
  }
  /// <summary>
  /// Converts like `UpdateClippingPlanes` but overwrites one existing entry. `id` must already be a
  /// valid index.
  /// </summary>
  public void  UpdateClippingPlaneById(ClippingPlane cp, int id) {
    Matrix4x4 transMat = nodeTransform.transform.worldToLocalMatrix;
    Matrix3x3 normalMat = Matrix3x3.Transpose(Matrix3x3.Inverse(new Matrix3x3(transMat)));
    Vector3 newPos = transMat * new Vector4(cp.position.x, cp.position.y, cp.position.z, 1);
    Vector3 newNormal = normalMat * cp.normal;
    clippingPlanes[id] = new ClippingPlane(newPos, newNormal);
  }



  // sphere consists of model-coords [x,y,z, r]
  public bool isVisibleNew(float x, float y, float z, float r){

    // A sphere is rejected when it lies behind any active clipping plane, or wholly outside any
    // frustum plane (signed distance below −r). Spheres that straddle a plane count as visible.
    foreach (var c in clippingPlanes) {
      if (c.isActive && c.IsSphereBehind(new Vector3(x, y, z), r)) {
        return false;
      }
    }

    float[] p = planes;
    for (uint i = 0; i < 24; i += 4){
      if (p[i+0] * x + p[i+1] * y + p[i+2] * z + p[i+3] + r < 0) {
        return false;
      }
    }

    return true;
  }

  // create payload for mesh generation -> when nodesToBeRendered
  public int renderNodesFromTraverser() {
      RalbeTorNexusMesh m = nexusMesh;
      patchesToRenderNew.Clear();

      rendered = 0;
      averageError = 0;
      nodesRendered = 0;

      int loop = 0;
      int iter = 0;
      // A node is drawn when at least one child is unselected. When every child is selected, the
      // children cover it, and `rendering` stays true, so it is skipped.
      foreach (uint n in nodesToBeRendered) {
        loop++;
        iter++;

        bool rendering = true; // can be false, if children of the node already generated
        for (uint j = m.nfirstpatch[n]; j < m.nfirstpatch[n + 1]; ++j) {
          uint child = m.patches[j * 3 + 0];
          if (nexusMesh.selected[child] == 0) {
            rendering = false;
            break;
          }
        }
        // Children of this node are not partially complete, so go with this node
        if (rendering == false){
          if (internalFrustumCulling) {
            float[] spheres = m.nspheres;
            uint o = n * 5;
            // The scaled radius enlarges the test sphere. With scale 2, a node still renders while
            // its centre is up to twice its radius outside a plane.
            if (!isVisibleNew(spheres[o + 0], spheres[o + 1], spheres[o + 2], spheres[o + 4] * internalFrustumCullingScale)) {
              continue;
            }
          }
          averageError += nexusMesh.errors[n];
          nodesRendered++;
          NodePatches targetPatches = new NodePatches();
          uint rangeStart = 0;
          uint rangeEnd = 0;

          // ensure, that patch is added, even if it is the last node
          uint last = m.nfirstpatch[n + 1] - 1;
          // Consecutive patches whose child is unselected merge into one triangle range. Example:
          // ends 100, 250, 400 with only the middle child selected give triangles [0,100) and
          // [250,400), that is, index starts 0 and 750 with counts 300 and 450. `last` cannot
          // underflow, because reaching this point needs at least one patch.
          for (uint patch = m.nfirstpatch[n]; patch < m.nfirstpatch[n + 1]; ++patch) {
            uint child = m.patches[patch * 3 + 0];

            if (nexusMesh.selected[child] == 0) {
              rangeEnd = m.patches[patch * 3 + 1];
              if (patch < last)
                continue;
            }

            if (rangeEnd > rangeStart) {
              rendered = rendered + (int)(rangeEnd - rangeStart);

              RalbeTorNexusNodePatches.PatchRange cp = new RalbeTorNexusNodePatches.PatchRange();

              cp.start = (int)(rangeStart * 3); 
              cp.count = (int)((rangeEnd - rangeStart) * 3);
              targetPatches.nodePatchList.Add(cp);


              // check, if node itself is completey renderered (instead of some of its children)
              targetPatches.patchIsNode = cp.count == m.nfaces[n] * 3;
            }

            rangeStart = m.patches[patch * 3 + 1];
          }
          // Nodes whose ranges are all empty get no payload.
          if (targetPatches.nodePatchList.Count > 0) {
            targetPatches.n = n;
            patchesToRenderNew.Add(n, targetPatches);
          }
        }
      }

      // Guards the division when nothing was emitted.
      if (0 < nodesRendered) {
        averageError /= nodesRendered;
      }

      if (debugVerbose == 1) Debug.Log(this.name + " renderNodesNew: t.renderBudget " + renderBudget.ToString() + " rendered " + rendered.ToString() +  " t.primitiveBudget " + primitiveBudget.ToString() +  " t.primitiveSize: " + primitiveSize.ToString());

      return rendered;

  }

  // key function to actually download meshes
  void updateCache() {
    lasterror = nexusCache.updateCache(maxCacheSizeBytes, asyncUpload);
    totalBytesUsed = nexusCache.totalBytesUsed;
    if (debugVerbose == 1) Debug.LogWarning("RalbeTorNexusObject:updateCache(): " + name + " asyncUpload + " + asyncUpload.ToString() +  " totalMemoryUsage " + (totalBytesUsed / (1024 * 1024)).ToString() + " of " + (maxCacheSizeBytes / (1024 * 1024)).ToString());
   
    foreach (uint d in nexusCache.nodesToDelete) {
        if (activePatchesNew.ContainsKey(d)) {
          GameObject g = activePatchesNew[d];
          g.GetComponent<RalbeTorNexusNodePatches>().CleanUp(debugVerbose);
          activePatchesNew.Remove(d);
          Destroy(g);
        }
    }
    // make sure the unity meshes for node are fully destroyed, before the nexusNode actually gets removed
    if (nexusCache.nodesToDelete.Count > 0) {
        nexusCache.cleanUpNodesToDelete();
        // baam this is important especially for low number of shaderBindPoints sitautions
        // this is the cause, that occurs, when you maximie many nodes, but the gpu reduces over time
        nexusObjectLoader.TriggerCleanUpGpu();
    }
  }

  // key function to actually download meshes
  public void updateCacheFromTraverser(ulong maxCacheSizeBytesFromTraverser, ref ulong totalBytesUsedFromTraverser) {
    lasterror = nexusCache.updateCacheFromTraverser(maxCacheSizeBytesFromTraverser, ref totalBytesUsedFromTraverser, asyncUpload);
    if (debugVerbose == 1) Debug.LogWarning("RalbeTorNexusObject:updateCache(): " + name + " asyncUpload + " + asyncUpload.ToString() +  " totalMemoryUsage " + (totalBytesUsedFromTraverser / (1024 * 1024)).ToString() + " of " + (maxCacheSizeBytesFromTraverser / (1024 * 1024)).ToString());
    foreach (uint d in nexusCache.nodesToDelete) {
      if (activePatchesNew.ContainsKey(d)) {
        GameObject g = activePatchesNew[d];
        g.GetComponent<RalbeTorNexusNodePatches>().CleanUp(debugVerbose);
        activePatchesNew.Remove(d);
        Destroy(g);
      }
    }
    // make sure the unity meshes for node are fully destroyed, before the nexusNode actually gets removed
    if (nexusCache.nodesToDelete.Count > 0) {
      nexusCache.cleanUpNodesToDelete();
      // baam this is important especially for low number of shaderBindPoints sitautions
      // this is the cause, that occurs, when you maximie many nodes, but the gpu reduces over time
      nexusObjectLoader.TriggerCleanUpGpu();
    }
  }

  // update shader of the rendering material
  public void UpdateMaterialandShader(Shader shader){
    shaderName = shader.name;
    mat.shader = shader;
  }

  // get material, which is used in rendering instanceces
  public Material GetMaterial(){
    // Null until `OnOpenMesh` has run.
    return mat;
  }

  // update rendering material (but copy given material -> so it is not modified)
  public void SetMaterial(Material material){
    // Works on a copy, so the caller's material is not modified. The `objectId` property and the
    // `RenderType` tag are set only for a nonzero `objectId`. Each active patch receives the copy
    // before `mat` is replaced.
    Material m =  new Material(material);
    if (objectId != 0) {
        m.SetInt("objectId", objectId);
        m.SetOverrideTag("RenderType", replacementShaderRenderType);
    }

    shaderName = m.shader.name;
    foreach (var g in activePatchesNew) {
      g.Value.GetComponent<RalbeTorNexusNodePatches>().SetMaterial(m, replacementShaderRenderType);
    }
    mat = m;
  }
}
}
