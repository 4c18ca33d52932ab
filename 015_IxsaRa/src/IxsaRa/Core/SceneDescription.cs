/*
 * Serializable scene data with no logic: a root class with the scene's identifiers, resource URLs,
 * centre and dimensions, and one settings object per module, each class holding only public fields
 * and their initial values. Every settings object on the root starts as a new instance, and every
 * list starts empty except the video avatar and visualization object lists, which start null.
 * Choices that act like enumerations are kept as plain ints, with their meanings noted beside
 * them. Nested data follows the same pattern: a settings class wraps a list of small description
 * classes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Core
{
    /// <summary>
    /// A scene as the backend describes it at GET /scenes/{id}/ (read with JsonUtility, so only
    /// public fields of [Serializable] classes are filled). SceneManager keeps the active one; the
    /// module managers read their settings from it.
    /// </summary>
    [Serializable]
    public class SceneDescription
    {
        public string id;
        public string sceneName;
        public bool editable;
        public string localSceneFileName;
        public string sceneObjectsUrl;
        public string ralbetorBehaviorUrl;
        public string ralbetorNexusAnimationUrl;
        // Zero means "not set": SceneManager then computes it from the loaded models.
        public Vector3 sceneCenter = Vector3.zero;
        // (1,1,1) means "not set": SceneManager then computes it from the loaded models.
        public Vector3 sceneDimensions = Vector3.one;
        /// <summary>
        /// Each module's settings start as their own instance with their own defaults, so code
        /// reading a freshly made description never meets null for a module.
        /// </summary>
        public SceneLightingSettings sceneLightingSettings = new SceneLightingSettings();
        public RalbetorLoaderSettings ralbetorLoaderSettings = new RalbetorLoaderSettings();
        public RalbeTorTextureSettings ralbetorTextureSettings = new RalbeTorTextureSettings();
        public PVSSettings pvsSettings = new PVSSettings();
        public MemoryUsageSettings memoryUsageSettings = new MemoryUsageSettings();
        public TriangleBudgetSettings triangleBudgetSettings = new TriangleBudgetSettings();
        public PhysicsSettings physicsSettings = new PhysicsSettings();
        public DraggingSettings draggingSettings = new DraggingSettings();
        public ScenegraphHierarchySettings scenegraphHierarchySettings = new ScenegraphHierarchySettings();
        public SubgroupSettings subgroupSettings = new SubgroupSettings();
        public ToolSettings toolSettings = new ToolSettings();
        public VideoAvatarObjectSettings videoAvatarObjectSettings = new VideoAvatarObjectSettings();
        public VisualizationObjectSettings visualizationObjectSettings = new VisualizationObjectSettings();
        public ClippingPlaneSettings clippingPlaneSettings = new ClippingPlaneSettings();
    }

    [Serializable]
    public class SceneLightingSettings
    {
        // 0 flat colour, 1 trilight gradient, 2 skybox.
        public int environmentLightingSource = 2;
        public Color ambientLightColor = Color.white;
        public float ambientLightIntensity = 1f;
        public Color gradientSkyColor = Color.white;
        public Color gradientEquatorColor = Color.white;
        public Color gradientGroundColor = Color.white;
        /// <summary>
        /// Starts empty, so a scene with no directional lights yields an empty list, not null.
        /// </summary>
        public List<DirectionalLightSettings> directionalLights = new List<DirectionalLightSettings>();
        public bool viewDependentDirectionalLight;
        public float viewDependentDirectionalLightAngle;
        // 0 skybox, 1 solid colour.
        public int clearFlags;
        public Color backgroundColor = Color.black;
        public float reflectionIntensity = 1f;
    }

    [Serializable]
    public class DirectionalLightSettings
    {
        public string name;
        /// <summary>
        /// Rotation and colour are plain float arrays rather than Vector3 and Color: three angles
        /// starting at zero, and four components starting at 1 each.
        /// </summary>
        public float[] eulerAngles = new float[3];
        public float[] color = new float[] { 1f, 1f, 1f, 1f };
        public float intensity = 1f;
        // 0 none, 1 hard, 2 soft.
        public int shadowType;
    }

    [Serializable]
    public class RalbetorLoaderSettings
    {
        // GLoD models (GLoDLoaderManager).
        public string url;
        // Nexus models (NexusLoaderManager); empty when the scene has none.
        public string nexusUrl;
    }

    [Serializable]
    public class RalbeTorTextureSettings
    {
        public string url;
        public string userName;
        public string passWord;
    }

    [Serializable]
    public class PVSSettings
    {
        /// <summary>
        /// Starts as an empty string, unlike the other URL strings here, which start null.
        /// </summary>
        public string pvsUrl = "";
    }

    [Serializable]
    public class MemoryUsageSettings
    {
        /// <summary>
        /// One limit per platform, each a float that starts at 0.
        /// </summary>
        public float gpuMemoryPercentageLimit_GLoD_Desktop;
        public float gpuMemoryPercentageLimit_GLoD_Quest;
        public float gpuMemoryPercentageLimit_GLoD_Android;
    }

    [Serializable]
    public class TriangleBudgetSettings
    {
        // 0 or less: not set by the scene.
        public int triangleBudget_Desktop;
        public int triangleBudget_Quest;
        public int triangleBudget_Mobile;
        public int triangleBudget_WebGL;
    }

    [Serializable]
    public class PhysicsSettings
    {
        public List<string> physicsObjects = new List<string>();
    }

    [Serializable]
    public class DraggingSettings
    {
        public List<DraggableObject> draggableObjects = new List<DraggableObject>();
        public List<TargetPose> targetPoses = new List<TargetPose>();
    }

    [Serializable]
    public class DraggableObject
    {
        public string objectId;
        public string previewId;
        public string parentId;
        public bool relativeConstFlag;
        public float maxTransDelta = 0.1f;
        public float maxRotDelta = 10f;
        public List<int> targetPoseIDs = new List<int>();
        /// <summary>
        /// Nullable, so an absent offset stays distinct from a zero offset.
        /// </summary>
        public Vector3? posOffset;
        public Vector3? rotOffset;
        /// <summary>
        /// The two interactable flags are independent; by default the first is true and the second
        /// false.
        /// </summary>
        public bool useRalbeTorInteractable = true;
        public bool useXRITInteractable;
        // Per-axis limits (min, max); null leaves the axis free.
        public Vector2? constTX, constTY, constTZ;
        public Vector2? constRX, constRY, constRZ;
        public Vector2? constSX, constSY, constSZ;
        public bool useObjectOriginAsRotationCenter;
    }

    [Serializable]
    public class TargetPose
    {
        public int id;
        public string name;
        public string groupId;
        public string parentId;
        public string dockedObjectId;
        public Vector3 pos;
        public Vector3 rot;
        /// <summary>
        /// Scale starts at (1,1,1) while pos and rot start at zero, so an unset pose is the
        /// identity transform; the same pattern recurs in the avatar, visualization and plane
        /// classes.
        /// </summary>
        public Vector3 scale = Vector3.one;
    }

    [Serializable]
    public class ScenegraphHierarchySettings
    {
        public List<ChildObject> childObjects = new List<ChildObject>();
    }

    [Serializable]
    public class ChildObject
    {
        public string objectId;
        public string parentId;
        public bool worldPositionStays;
    }

    [Serializable]
    public class SubgroupSettings
    {
        public List<SubgroupDescription> subgroups = new List<SubgroupDescription>();
    }

    [Serializable]
    public class SubgroupDescription
    {
        public string subgroupName;
        /// <summary>
        /// Starts empty, so a subgroup without prefixes has an empty list, not null.
        /// </summary>
        public List<string> prefixes = new List<string>();
    }

    [Serializable]
    public class ToolSettings
    {
        public List<ToolDescription> toolDescriptions = new List<ToolDescription>();
    }

    [Serializable]
    public class VideoAvatarObjectSettings
    {
        /// <summary>
        /// Unlike most lists in this file, this one starts null, so a reader must check it before
        /// iterating.
        /// </summary>
        public List<VideoAvatarObject> videoAvatarObjects;
    }

    [Serializable]
    public class VideoAvatarObject
    {
        public string name;
        public Vector3 pos;
        public Vector3 rot;
        public Vector3 scale = Vector3.one;
        public string websocketServer;
        public bool sendViewingFeedback;
    }

    [Serializable]
    public class VisualizationObjectSettings
    {
        /// <summary>
        /// Also starts null, like the video avatar list, and needs the same check.
        /// </summary>
        public List<VisualizationObjectDescription> visualizationObjects;
    }

    [Serializable]
    public class VisualizationObjectDescription
    {
        public string visualizationType;
        public string name;
        public Vector3 pos;
        public Vector3 rot;
        public Vector3 scale = Vector3.one;
        public float handleScale = 1f;
        public string url;
        public float divisor = 0.001f;
        public float lineWidth = 0.01f;
    }

    [Serializable]
    public class ClippingPlaneDescription
    {
        public string name;
        public string parent;
        public bool planeVisualizationFlag;
        public Color planeColor = Color.white;
        public Vector3 position;
        public Vector3 rotation;
        /// <summary>
        /// A two-dimensional size that starts at (1,1), unlike the three-component scale used
        /// elsewhere.
        /// </summary>
        public Vector2 dimensions = Vector2.one;
        /// <summary>
        /// Both name lists start empty rather than null.
        /// </summary>
        public List<string> objectList = new List<string>();
        public List<string> objectGroupList = new List<string>();
        public bool borderAreaVisualizationFlag;
        public float borderAreaRange;
        public float borderAreaFalloffFactor;
    }
}
