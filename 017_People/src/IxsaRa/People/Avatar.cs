/*
 * A networked avatar that shows a prefab chosen by a synced asset path and drives its head,
 * controllers, hands and platform from tracking data. Awake registers six network properties, each
 * built with its Apply method as callback; Set methods write the property and Apply methods change
 * the visuals. ApplyAssetPath destroys the current prefab instance and loads a new one from
 * Resources. LinkBodyParts then finds the AvatarBodyPart children, caches them by type, reapplies
 * color, layer, name and hand tracking state, and fades the new geometry in. Presence changes swap
 * the asset path to an absent model and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Hands;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using TelneMex;

namespace IxsaRa.People
{
    /// <summary>
    /// Bit flags combined into the hand tracking state: right hand 1, left hand 2, right controller
    /// 4, left controller 8. For example, 5 means right hand plus right controller.
    /// </summary>
    public class Tracking {
        public const byte RIGHT_HAND = 1 << 0;
        public const byte LEFT_HAND = 1 << 1;
        public const byte RIGHT_CONTROLLER = 1 << 2;
        public const byte LEFT_CONTROLLER = 1 << 3;
    }

    public class Avatar: NetworkObject, IAvatarControl
    {
        /// <summary>
        /// Starts empty so Apply methods called before any prefab is loaded do nothing.
        /// LinkBodyParts replaces it on each load, and ClearCurrentAvatarInstance empties it again.
        /// </summary>
        private AvatarBodyPart[] bodyParts = new AvatarBodyPart[0];
        public UnityEvent avatarChangedEvent = new UnityEvent();
        public UnityEvent<bool> handTrackingStateChanged = new UnityEvent<bool>();
        /// <summary>
        /// Raised just before the avatar's geometry is destroyed, both when the prefab is replaced
        /// and when the avatar itself is destroyed, so listeners can drop references into it.
        /// </summary>
        protected UnityEvent avatarGeometryDestroyEvent = new UnityEvent();
        
        private NetworkProperty<string> assetPath;
        private NetworkProperty<Color> color;
        private NetworkProperty<float> transparency;
        private NetworkProperty<int> layerMask;
        private NetworkProperty<string> userName;
        /// <summary>
        /// Holds the Tracking bit flags as an int. ApplyHandTrackingState reads it, while
        /// GetHandTrackingState returns the derived bool instead.
        /// </summary>
        private NetworkProperty<int> handTrackingState;
        /// <summary>
        /// These fields reference parts of the current prefab instance and are filled by
        /// LinkBodyParts from AvatarBodyPart types. Each may be null when the prefab lacks that
        /// part, which is why every setter checks first.
        /// </summary>
        private GameObject nameTag;
        private GameObject head;
        private GameObject platformObject;
        private GameObject trackingSpaceOffset;
        private GameObject rightController;
        private GameObject leftController;
        private GameObject rightHandSkeleton;
        private GameObject leftHandSkeleton;
        private GameObject headwearSlot;
        private GameObject fullBody;

        private bool isLocal;
        public Peer peerObject;

        /// <summary>
        /// When false, the next FadeIn after a prefab load uses the short fade. ApplyAssetPath
        /// clears it for the absent model, and LinkBodyParts sets it back to true after starting
        /// the fade.
        /// </summary>
        private bool doFadeIn = true;
        /// <summary>
        /// Extra transparency that ApplyTransparency adds on top of the synced value. It goes from
        /// 1 at the start of a fade down to 0 at its end.
        /// </summary>
        protected float currentFadeValue = 0.0f;

        private GameObject currentAvatarInstance; // There can only be one

        const string ABSENT_ASSET_PATH = "galdatec/AbsentHMD";

        public AvatarBodyPart[] GetBodyParts() {
            return bodyParts;
        }

        public void SetPlatformScale(float scale)
        {
            if (platformObject != null) {
                platformObject.transform.localScale = new Vector3(scale, scale, scale);
            }
        }

        /// <summary>
        /// Reads only the x component, matching the uniform scale SetPlatformScale writes. Reports
        /// 1 when there is no platform part.
        /// </summary>
        public float GetPlatformScale()
        {
            if (platformObject != null) {
                return platformObject.transform.localScale.x;
            } else {
                return 1.0f;
            }
        }
        
        public void SetPlatformPosition(Vector3 position)
        {
            if (platformObject != null) {
                platformObject.transform.localPosition = position;
            }
        }

        public Vector3 GetPlatformPosition()
        {
            if (platformObject != null) {
                return platformObject.transform.localPosition;
            } else {
                return Vector3.zero;
            }
        }

        public void SetPlatformRotation(Quaternion rotation)
        {
            if (platformObject != null) {
                platformObject.transform.localRotation = rotation;
            }
        }

        public Quaternion GetPlatformRotation()
        {
            if (platformObject != null) {
                return platformObject.transform.localRotation;
            } else {
                return Quaternion.identity;
            }
        }

        public void SetTrackingSpaceOffsetPosition(Vector3 position)
        {
            if (trackingSpaceOffset != null) {
                trackingSpaceOffset.transform.localPosition = position;
            }
        }
        
        public void SetTrackingSpaceOffsetRotation(Quaternion rotation)
        {
            if (trackingSpaceOffset != null) {
                trackingSpaceOffset.transform.localRotation = rotation;
            }
        }

        public void SetScale(float scale) {
            Debug.LogWarning("Avatar.SetScale currently disabled until we know what to do.");
        }

        /// <summary>
        /// Sets the local pose relative to the head's parent inside the prefab. Calls made before a
        /// prefab is loaded, or for a prefab without a head part, are ignored.
        /// </summary>
        public void SetHeadPosition(Vector3 position) {
            if (head != null) {
                head.transform.localPosition = position;
            }
        }

        public void SetHeadRotation(Quaternion rotation) {
            if (head != null) {
                head.transform.localRotation = rotation;
            }
        }

        public void SetLeftControllerPosition(Vector3 position) {
            if (leftController != null) {
                leftController.transform.localPosition = position;
            }
        }

        public void SetLeftControllerRotation(Quaternion rotation) {
            if (leftController != null) {
                leftController.transform.localRotation = rotation;
            }
        }

        public void SetRightControllerPosition(Vector3 position) {
            if (rightController != null) {
                rightController.transform.localPosition = position;
            }
        }

        public void SetRightControllerRotation(Quaternion rotation) {
            if (rightController != null) {
                rightController.transform.localRotation = rotation;
            }
        }
        
        /// <summary>
        /// Enables the XRHandSkeletonDriver under the right hand skeleton and feeds it the given
        /// tracking events. After a new prefab is loaded the reference points into the new
        /// instance, whose driver has not received these events, so this call must be made again.
        /// </summary>
        public void SetRightHandTrackingEvents(XRHandTrackingEvents events)
        {
            if (rightHandSkeleton != null) {
                XRHandSkeletonDriver rightHandSkeletonDriver = rightHandSkeleton.GetComponentInChildren<XRHandSkeletonDriver>();
                if (rightHandSkeletonDriver != null) {
                    rightHandSkeletonDriver.enabled = true;
                    rightHandSkeletonDriver.handTrackingEvents = events;
                }
            }
        }

        public void SetLeftHandTrackingEvents(XRHandTrackingEvents events)
        {
            if (leftHandSkeleton != null) {
                XRHandSkeletonDriver leftHandSkeletonDriver = leftHandSkeleton.GetComponentInChildren<XRHandSkeletonDriver>();
                if (leftHandSkeletonDriver != null) {
                    leftHandSkeletonDriver.enabled = true;
                    leftHandSkeletonDriver.handTrackingEvents = events;
                }
            }
        }

        /// <summary>
        /// For the local avatar with no asset path yet, sets the default model path through
        /// SetAssetPath first. Then applies the per-part local settings, such as hiding self-hidden
        /// parts.
        /// </summary>
        public void Initialize(
            bool isLocal
        ) {
            this.isLocal = isLocal;

            if (isLocal && String.IsNullOrEmpty(assetPath.Get())) {
                SetAssetPath("galdatec/FemaleHMD");
            }

            _Initialize(isLocal);
        }

        /// <summary>
        /// LinkBodyParts also calls this, so parts of a newly loaded prefab get the same local
        /// settings.
        /// </summary>
        private void _Initialize(
            bool isLocal
        ) {
            foreach (AvatarBodyPart bodyPart in bodyParts) {
                bodyPart.Initialize(isLocal);
            }
        }

        /// <summary>
        /// Each property is registered under its name before base.Awake runs. Color defaults to a
        /// random color and hand tracking to 0, so no controllers or hands show at first.
        /// </summary>
        protected override void Awake()
        {
            color = new NetworkProperty<Color>(
                val => ApplyColor(val),
                GetRandomColor()
            );
            AddProperty("color", color);

            transparency = new NetworkProperty<float>(
                val => ApplyTransparency(val)
            );
            AddProperty("transparency", transparency);

            layerMask = new NetworkProperty<int>(
                val => ApplyLayerMask(val)
            );
            AddProperty("layerMask", layerMask);

            userName = new NetworkProperty<string>(
                val => ApplyUserName(val)
            );
            AddProperty("userName", userName);

            assetPath = new NetworkProperty<string>(
                val => ApplyAssetPath(val)
            );
            AddProperty("assetPath", assetPath);

            handTrackingState = new NetworkProperty<int>(
                val => ApplyHandTrackingState(val),
                0
            );
            AddProperty("handTrackingState", handTrackingState);
            
            base.Awake();
        }

        /// <summary>
        /// Notifies geometry listeners before the base teardown.
        /// </summary>
        protected override void OnDestroy() {
            avatarGeometryDestroyEvent.Invoke();
            base.OnDestroy();
        }

        public void AddAvatarChangedListener(UnityAction listener) {
            avatarChangedEvent.AddListener(listener);
        }

        public void RemoveAvatarChangedListener(UnityAction listener) {
            avatarChangedEvent.RemoveListener(listener);
        }

        public void AddHandTrackingStateChangedListener(UnityAction<bool> listener) {
            handTrackingStateChanged.AddListener(listener);
        }

        public void RemoveHandTrackingStateChangedListener(UnityAction<bool> listener) {
            handTrackingStateChanged.RemoveListener(listener);
        }

        public void AddAvatarGeometryDestroyListener(UnityAction listener) {
             avatarGeometryDestroyEvent.AddListener(listener);
        }
        
        public void RemoveAvatarGeometryDestroyListener(UnityAction listener) {
             avatarGeometryDestroyEvent.RemoveListener(listener);
        }

        public GameObject GetHeadGO()
        {
            return head;
        }

        public GameObject GetHeadwearSlotGO()
        {
            return headwearSlot;
        }

        public GameObject GetFullBodyGO()
        {
            return fullBody;
        }
        
        /// <summary>
        /// Fetches the prefab from a remote bundle. On a download error or a missing prefab, it
        /// falls back to the Resources asset named by the current asset path, parented under this
        /// avatar.
        /// </summary>
        private void InstantiateAvatarAssetFromURL(string url, string assetName, Transform parent)
        {
            AssetBundleLoader.LoadAsset(url, assetName, (error, prefab) => {
				if (error != null) {
					Debug.LogWarning("Error trying to load AssetBundle from " + url + ": " + error);
                    Debug.Log("Loading local avatar asset " + assetPath.Get() + " ...");
					InstantiateAvatarAssetFromLocal(assetPath.Get(), transform);
				} else if (prefab == null) {
				    Debug.LogWarning("Error trying to load AssetBundle from " + url + ": prefab is null");
                    Debug.Log("Loading local avatar asset " + assetPath.Get() + " ...");
                    InstantiateAvatarAssetFromLocal(assetPath.Get(), transform);
				} else {
					InstantiateAvatarPrefab(prefab, parent, false);
				}
			});
        }

        private void InstantiateAvatarAssetFromLocal(string assetName, Transform parent)
        {
            // Resources.Load returns null for an unknown path. The avatar is then left with no
            // instance and no body parts, because the previous instance was already cleared.
            GameObject prefab = Resources.Load(assetName) as GameObject;
            if (prefab == null) {
                Debug.LogWarning("Error trying to load local asset <" + assetName + ">: prefab is null");
                return;
            }
            InstantiateAvatarPrefab(prefab, parent, false);
        }

        /// <summary>
        /// Networked children with ASSIGN registration get the asset path appended, with slashes
        /// turned into underscores, so "Head" under "galdatec/FemaleHMD" becomes
        /// "Head_galdatec_FemaleHMD". The game object gets the same name. The method then links the
        /// parts and raises avatarChangedEvent.
        /// </summary>
        private void InstantiateAvatarPrefab(GameObject avatarPrefab, Transform parent, bool worldPositionStays) {
            currentAvatarInstance = Instantiate(avatarPrefab, parent, worldPositionStays);
            
            foreach (NetworkObject netObject in currentAvatarInstance.GetComponentsInChildren<NetworkObject>()) {
                if (netObject.registrationMode == NetworkRegistrationMode.ASSIGN) {
                    netObject.gameObject.name = netObject.networkName = netObject.networkName + "_" + assetPath.Get().Replace("/", "_");
                }
            }

            LinkBodyParts();

            avatarChangedEvent.Invoke();
        }

        public void SetAssetPath(string referencePath) {
            assetPath.SetIfChanged(referencePath);
        }
        
        /// <summary>
        /// Empties bodyParts first, so Apply calls arriving before the next prefab is linked touch
        /// no destroyed parts. Listeners are notified before Destroy runs.
        /// </summary>
        protected void ClearCurrentAvatarInstance()
        {
            bodyParts = new AvatarBodyPart[0];

            if (currentAvatarInstance != null) {
                avatarGeometryDestroyEvent.Invoke();
                Destroy(currentAvatarInstance);
                currentAvatarInstance = null;
            }
        }
        
        protected void SetupCurrentAvatarInstance(string referencePath)
        {
            InstantiateAvatarAssetFromLocal(referencePath, transform);
        }

        /// <summary>
        /// Any new path, the absent model included, replaces the instance. Only the absent model
        /// gets the short fade.
        /// </summary>
        public void ApplyAssetPath(string referencePath)
        {
            if (referencePath == ABSENT_ASSET_PATH) {
                doFadeIn = false;
            }

            ClearCurrentAvatarInstance();
            SetupCurrentAvatarInstance(referencePath);
        }

        /// <summary>
        /// Clears the cached part references except platformObject, which keeps its previous value
        /// when the new prefab has no platform part. The search includes inactive children, so
        /// parts hidden by an earlier hand tracking state or by hideForSelf are still found.
        /// </summary>
        private void LinkBodyParts() {
            head = leftController = rightController = nameTag = leftHandSkeleton = rightHandSkeleton = headwearSlot = trackingSpaceOffset = null;
            fullBody = null;

            bodyParts = currentAvatarInstance.GetComponentsInChildren<AvatarBodyPart>(true);
            foreach (AvatarBodyPart bodyPart in bodyParts) {
                // The part marked as the audio position becomes the peer's head transform when a
                // peer is attached.
                if (bodyPart.isAudioPeerPosition) {
                    if (peerObject != null) {
                        peerObject.headTransform = bodyPart.transform;
                    }
                }

                switch (bodyPart.bodyPartType) {
                    case AvatarBodyPartType.HEAD:
                        head = bodyPart.gameObject;
                        break;

                    case AvatarBodyPartType.PLATFORM:
                        platformObject = bodyPart.gameObject;
                        break;
                    
                    case AvatarBodyPartType.TRACKINGSPACE_OFFSET:
                        trackingSpaceOffset = bodyPart.gameObject;
                        break;

                    case AvatarBodyPartType.RIGHT_CONTROLLER:
                        rightController = bodyPart.gameObject;
                        break;

                    case AvatarBodyPartType.LEFT_CONTROLLER:
                        leftController = bodyPart.gameObject;
                        break;
                    
                    case AvatarBodyPartType.RIGHT_HAND_SKELETON:
                        rightHandSkeleton = bodyPart.gameObject;
                        break;

                    case AvatarBodyPartType.LEFT_HAND_SKELETON:
                        leftHandSkeleton = bodyPart.gameObject;
                        break;

                    case AvatarBodyPartType.NAME_TAG:
                        nameTag = bodyPart.gameObject;
                        break;
                    
                    case AvatarBodyPartType.HEADWEAR_SLOT:
                        headwearSlot = bodyPart.gameObject;
                        break;
                    
                    case AvatarBodyPartType.FULLBODY:
                        fullBody = bodyPart.gameObject;
                        break;
                }

            }
            
            // Pushes the current synced values onto the new geometry. The Apply calls made when
            // those values arrived only reached the previous instance.
            ApplyColor(GetColor());
            ApplyLayerMask(GetLayerMask());
            ApplyUserName(GetUserName());
            ApplyHandTrackingState(handTrackingState.Get());

            // Passes the current flag and restores it right away, so only the load that directly
            // follows a switch to the absent model fades quickly.
            StartCoroutine(FadeIn(doFadeIn));
            doFadeIn = true;

            // The local avatar calls TakeOwnership after every prefab load.
            if (isLocal) {
                TakeOwnership();
            }

            _Initialize(isLocal);
        }

        /// <summary>
        /// Hides the geometry fully, then waits. For a slow fade it steps the extra transparency
        /// through 5/6, 4/6, 3/6, 2/6 and 1/6, every 0.04 s, before dropping to 0. A slow fade
        /// lasts about 0.6 s; a fast one lasts 0.2 s with no steps.
        /// </summary>
        protected IEnumerator FadeIn(bool slow)
        {
            currentFadeValue = 1.0f;
            ApplyTransparency(GetTransparency());
            
            yield return new WaitForSeconds(slow ? 0.4f : 0.2f);
            if (slow) {
                for (int i = 5; i > 0; i--) {
                    currentFadeValue = (float)i / 6.0f;
                    ApplyTransparency(GetTransparency());

                    yield return new WaitForSeconds(0.04f);
                }
            }

            currentFadeValue = 0.0f;
            ApplyTransparency(GetTransparency());
        }

        protected override void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Picks any hue, saturation 0.7 to 0.9, value 0.4 to 0.7 and alpha 1.
        /// </summary>
        private Color GetRandomColor() {
            return UnityEngine.Random.ColorHSV(0f, 1f, 0.7f, 0.9f, 0.4f, 0.7f, 1f, 1f);
        }
        
        public void SetColor(Color color) {
            this.color.SetIfChanged(color);
        }

        /// <summary>
        /// Unity reports destroyed components as null. Such entries are logged with the array
        /// length and skipped.
        /// </summary>
        public void ApplyColor(Color color) {
            foreach (AvatarBodyPart bodyPart in bodyParts) {
                if (bodyPart != null) {
                    bodyPart.ApplyColor(color);
                } else {
                    Debug.LogWarning("NULL BodyPart of #" + ((IEnumerable<AvatarBodyPart>)bodyParts).Count().ToString());
                }
            }
        }

        public Color GetColor() {
            return color.Get();
        }

        public void SetTransparency(float transparency) {
            this.transparency.SetIfChanged(transparency);
        }

        /// <summary>
        /// The fade offset is added to the synced value, so transparency 0.2 during a fade at 0.5
        /// is applied as 0.7.
        /// </summary>
        public void ApplyTransparency(float transparency) {
            transparency += currentFadeValue;

            foreach (AvatarBodyPart bodyPart in bodyParts) {
                if (bodyPart != null) {
                    // The tracking space offset part gets no renderer update.
                    if (bodyPart.bodyPartType != AvatarBodyPartType.TRACKINGSPACE_OFFSET) {
                        try {
                            bodyPart.ApplyTransparency(transparency);
                        } catch (Exception ex) {
                            Debug.LogError("ApplyTransparency - AvatarBodyPart: " + bodyPart + " | " + bodyPart.bodyPartType + " | " + ex);
                        }
                    }
                    // The name tag's image and text get alpha 1 minus the summed transparency, so
                    // 0.7 gives alpha 0.3. The tag must have both an Image and a TMP_Text child.
                    if (bodyPart.bodyPartType == AvatarBodyPartType.NAME_TAG) {
                        Color currentColorImage = bodyPart.GetComponentInChildren<Image>().color;
                        Color newColorImage = new Color(currentColorImage.r, currentColorImage.g, currentColorImage.b, 1.0f - transparency);
                        bodyPart.GetComponentInChildren<Image>().color = newColorImage;

                        Color currentColorText = bodyPart.GetComponentInChildren<TMP_Text>().color;
                        Color newColorText = new Color(currentColorText.r, currentColorText.g, currentColorText.b, 1.0f - transparency);
                        bodyPart.GetComponentInChildren<TMP_Text>().color = newColorText;
                    }
                }
            }
        }

        public float GetTransparency() {
            return transparency.Get();
        }
        
        public void SetLayerMask(int layerMask) {
            this.layerMask.SetIfChanged(layerMask);
        }

        /// <summary>
        /// The value is assigned to GameObject.layer on this object and every descendant, so it is
        /// a layer index from 0 to 31, not a bit mask.
        /// </summary>
        public void ApplyLayerMask(int layerMask)
        {
            void ApplyLayerMaskRecursively(GameObject go, int g) {
                go.layer = g;
                foreach(Transform child in go.transform) {
                    ApplyLayerMaskRecursively(child.gameObject, g);
                }
            }

            ApplyLayerMaskRecursively(gameObject, layerMask);
        }

        public int GetLayerMask() {
            return layerMask.Get();
        }
        
        /// <summary>
        /// Also writes the name to the attached peer when one is set.
        /// </summary>
        public void SetUserName(string userName) {
            this.userName.SetIfChanged(userName);
            if (peerObject != null) {
                peerObject.userName.SetIfChanged(userName);
            }
        }

        /// <summary>
        /// Does nothing until a prefab with a name tag holding a TMP_Text is linked. LinkBodyParts
        /// reapplies the name at that point.
        /// </summary>
        public void ApplyUserName(string userName)
        {
            if (nameTag == null) {
                return;
            }

            TMP_Text textMesh = nameTag.GetComponentInChildren<TMP_Text>();
            if (textMesh == null) {
                return;
            }
            
            textMesh.text = userName;
        }

        public string GetUserName() {
            return userName.Get();
        }

        /// <summary>
        /// The byte of Tracking flags is stored widened to an int.
        /// </summary>
        public void SetHandTrackingState(byte state) {
            this.handTrackingState.SetIfChanged(state);
        }

        /// <summary>
        /// Holds the model path in use before the user went absent, so it can be restored when the
        /// user returns.
        /// </summary>
        private string savedAssetPath = null;
        /// <summary>
        /// Going absent saves the current path unless it is already the absent model, so repeated
        /// absent calls keep the original path. Returning restores that path once and then forgets
        /// it.
        /// </summary>
        public void SetUserPresenceState(bool userIsPresent) {
            
            if (userIsPresent) {
                if (savedAssetPath != null) {
                    this.assetPath.SetIfChanged(savedAssetPath);
                }
                savedAssetPath = null;
                return;
            }

            if (!userIsPresent) {
                string currentAssetPath = this.assetPath.Get();
                if (currentAssetPath != ABSENT_ASSET_PATH) {
                    savedAssetPath = currentAssetPath;
                }
                this.assetPath.SetIfChanged(ABSENT_ASSET_PATH);
            }
        }

        bool lastHandTrackingState = false;
        /// <summary>
        /// Shows each controller and hand skeleton only when its bit is set. It raises
        /// handTrackingStateChanged only when "any hand tracked" changes: going from 4 to 6 fires
        /// true, while going from 6 to 3 fires nothing.
        /// </summary>
        private void ApplyHandTrackingState(int state) {
            if (leftController != null) {
                leftController.SetActive((state & Tracking.LEFT_CONTROLLER) != 0);
            }
            if (rightController != null) {
                rightController.SetActive((state & Tracking.RIGHT_CONTROLLER) != 0);
            }
            if (leftHandSkeleton != null) {
                leftHandSkeleton.SetActive((state & Tracking.LEFT_HAND) != 0);
            }
            if (rightHandSkeleton != null) {
                rightHandSkeleton.SetActive((state & Tracking.RIGHT_HAND) != 0);
            }

            bool handTracking = (state & Tracking.LEFT_HAND) != 0  || (state & Tracking.RIGHT_HAND) != 0;
            if (handTracking != lastHandTrackingState) {
                this.handTrackingStateChanged.Invoke(handTracking);

                lastHandTrackingState = handTracking;
            }
        }
        
        /// <summary>
        /// Reports the last derived hand flag, which is false until a state with a hand bit has
        /// been applied.
        /// </summary>
        public bool GetHandTrackingState() {
            return lastHandTrackingState;
        }
    }
}
