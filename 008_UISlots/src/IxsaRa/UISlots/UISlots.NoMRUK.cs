/*
 * Keeps one persistent host component that instantiates a canvas prefab chosen by device mode and
 * parents UI transforms into named slot roots inside it. Instance finds or creates the host;
 * Initialize destroys any previous canvas, and BuildCanvas instantiates the prefab, looks up the
 * slot transforms by name and replays attachments queued while no canvas existed. Attach queues or
 * parents at once, and attaching to Center destroys the other children already there. Each
 * attachment then gets a local-transform reset one frame later plus a forced layout rebuild, and
 * UpdateVisibility switches each slot's container on only while its root has children.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.UISlots {

    public enum UICanvasMode {
        Phone,
        Tablet,
        Desktop,
        HMD
    }

    public enum UISlot {
        Center,
        Stack
    }

    public sealed class UISlots : MonoBehaviour {
        // --- Singleton (bootstraps itself when none exists) ---
        private static UISlots _instance;
        /// <summary>
        /// Searches inactive objects too before creating one. A bootstrapped host has no prefabs
        /// assigned, so a later Initialize on it logs errors and builds no canvas.
        /// </summary>
        public static UISlots Instance {
            get {
                if (_instance == null) {
                    _instance = FindFirstObjectByType<UISlots>(FindObjectsInactive.Include);
                    if (_instance == null) {
                        Bootstrap();
                    }
                }
                return _instance;
            }
        }

        [Header("Behaviour")]
        [Tooltip("Persist across scene loads.")]
        [SerializeField] private bool dontDestroyOnLoad = true;

        [Header("Canvas prefabs (must contain a Canvas)")]
        [SerializeField] private GameObject phoneCanvasPrefab;
        [SerializeField] private GameObject tabletCanvasPrefab;
        [SerializeField] private GameObject desktopCanvasPrefab;
        [SerializeField] private GameObject hmdCanvasPrefab;

        [Tooltip("Automatically hide the UISlots when no children are attached.")]
        [SerializeField] private bool autoHideWhenEmpty = false;

        /// <summary>
        /// Once a canvas is built, the center root is never null because BuildCanvas falls back to
        /// the canvas or prefab root, so the last return only covers the unbuilt case.
        /// </summary>
        public Transform AttachRoot {
            get {
                if (_canvas == null) return transform;
                if (_attachRootCenter != null) return _attachRootCenter;
                return transform;
            }
        }

        /// <summary>
        /// Stack falls back to the center root and then to the host, so Stack content still lands
        /// on the canvas in prefabs without AttachRoot_Stack.
        /// </summary>
        public Transform GetAttachRoot(UISlot slot) {
            if (_canvas == null) return transform;
            return slot switch {
                UISlot.Center => _attachRootCenter != null ? _attachRootCenter : transform,
                UISlot.Stack => _attachRootStack != null ? _attachRootStack : (_attachRootCenter != null ? _attachRootCenter : transform),
                _ => transform
            };
        }

        /// <summary>
        /// Unlike GetAttachRoot, a missing container falls back straight to the host transform, not
        /// to the attach root.
        /// </summary>
        public Transform GetContainer(UISlot slot) {
            if (_canvas == null) return transform;
            return slot switch {
                UISlot.Center => _centerContainer != null ? _centerContainer : transform,
                UISlot.Stack => _stackContainer != null ? _stackContainer : transform,
                _ => transform
            };
        }
        private Transform _attachRootCenter;
        private Transform _attachRootStack;
        private Transform _centerContainer;
        private Transform _stackContainer;
        private GameObject canvasRoot;

        public Canvas RootCanvas => _canvas;
        private Canvas _canvas;
        public UICanvasMode CurrentMode => _currentMode;
        private UICanvasMode _currentMode;
        public bool IsInitialized => _isInitialized;
        private bool _isInitialized;

        /// <summary>
        /// Filled by Attach while no Canvas exists and drained only by BuildCanvas, meaning the
        /// next Initialize call; entries whose transform was destroyed meanwhile are skipped.
        /// </summary>
        private List<(Transform t, bool ws, bool reset, UISlot slot)> _pendingAttachments = new List<(Transform, bool, bool, UISlot)>();

        // --- lifecycle ---
        private void Awake() {
            // Keeps the first registered instance; a later copy destroys its whole GameObject.
            if (_instance != null && _instance != this) {
                Debug.LogWarning("[UISlots] Duplicate instance detected; destroying this one.", this);
                Destroy(gameObject);
                return;
            }
            _instance = this;
            if (dontDestroyOnLoad)
                DontDestroyOnLoad(gameObject);
        }

        void OnDestroy() {
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Can be called again to switch modes. Anything attached under the old canvas is destroyed
        /// with it and is not re-queued.
        /// </summary>
        public void Initialize(UICanvasMode mode) {
            Debug.Log($"Initialize UISlots, mode: {mode}");
            _currentMode = mode;

            // Destroy previous canvas root and local references to it, so BuildCanvas can rebuild safely.
            if (canvasRoot != null) {
                DestroyImmediate(canvasRoot);
                canvasRoot = null;
                _canvas = null;
                _attachRootCenter = null;
                _attachRootStack = null;
                _centerContainer = null;
                _stackContainer = null;
            }

            if (BuildCanvas()) {
                _isInitialized = true;
            } else {
                Debug.LogError($"[UISlots] Failed to initialize with mode {mode}");
            }
        }

        public void Attach(Transform t, bool worldPositionStays = false, bool resetRectTransform = true, UISlot slot = UISlot.Center) {
            // Parenting to the host keeps the queued object under this hierarchy until BuildCanvas
            // replays it with the stored flags.
            if (_canvas == null) {
                // Store for later attachment
                _pendingAttachments.Add((t, worldPositionStays, resetRectTransform, slot));
                // For now, just set parent to ensure it doesn't leak into world
                t.SetParent(transform, worldPositionStays);
                return;
            }
            PerformAttachment(t, worldPositionStays, resetRectTransform, slot);
        }

        private void PerformAttachment(Transform t, bool worldPositionStays, bool resetRectTransform, UISlot slot = UISlot.Center) {
            var target = GetAttachRoot(slot);
            
            // If attaching to Center, we're typically replacing the current "Panel"
            if (slot == UISlot.Center && target != null) {
                // Destroy existing children in Center to avoid accumulation
                for (int i = target.childCount - 1; i >= 0; i--) {
                    if (target.GetChild(i) != t) Destroy(target.GetChild(i).gameObject);
                }
            }

            t.SetParent(target, worldPositionStays);
            // Only the root of t gets the canvas layer; its descendants keep their own layers.
            if (RootCanvas) t.gameObject.layer = RootCanvas.gameObject.layer;

            // Zero anchors to one with zero sizeDelta stretches the rect to exactly its parent's
            // size.
            if (resetRectTransform) {
                if (t is RectTransform rect) {
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.anchoredPosition = Vector2.zero;
                    rect.sizeDelta = Vector2.zero;
                    rect.localScale = Vector3.one;
                    rect.localRotation = Quaternion.identity;
                }
            }

            StartCoroutine(ResetDeferred(t));
            UpdateVisibility();
        }

        /// <summary>
        /// Runs for every attachment whatever the flags are, so a world position kept through
        /// worldPositionStays is overwritten with a zero local pose one frame later.
        /// </summary>
        private IEnumerator ResetDeferred(Transform t) {
            yield return null;

            // Happens, for example, when a second Center attachment in the same frame destroyed
            // this one.
            if (t == null) {
                Debug.LogWarning("UISlot attachment deleted after just one frame?");
                yield break;
            }
            t.transform.localPosition = Vector3.zero;
            t.transform.localRotation = Quaternion.identity;
            t.transform.localScale = Vector3.one;

            RebuildLayout();
        }

        public void RebuildLayout() {
            if (_canvas) {
                var rectTransform = _canvas.transform as RectTransform;
                if (rectTransform != null) {
                    // Rebuilds from the canvas root down, so nested layout groups under either
                    // slot pick up the new child in this frame.
                    UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
                }
            }
        }

        public void Show() {
            if (canvasRoot != null) {
                canvasRoot.SetActive(true);
            }
        }

        public void Hide() {
            if (canvasRoot != null) {
                canvasRoot.SetActive(false);
            }
        }

        /// <summary>
        /// A root with two children activates its container; once they are gone the container is
        /// deactivated. Without a container the root itself is toggled; deactivating it leaves its
        /// childCount intact, so it can be reactivated later.
        /// </summary>
        public void UpdateVisibility() {
            if (_attachRootCenter != null) {
                bool hasChildren = _attachRootCenter.childCount > 0;
                (_centerContainer != null ? _centerContainer : _attachRootCenter).gameObject.SetActive(hasChildren);
            }
            if (_attachRootStack != null) {
                bool hasChildren = _attachRootStack.childCount > 0;
                (_stackContainer != null ? _stackContainer : _attachRootStack).gameObject.SetActive(hasChildren);
            }
            
            // Toggles the whole instantiated canvas, not just the slot containers, so Show and
            // Hide here override manual calls.
            if (autoHideWhenEmpty) {
                bool anyAttached = false;
                if (_attachRootCenter != null && _attachRootCenter.childCount > 0) anyAttached = true;
                if (_attachRootStack != null && _attachRootStack.childCount > 0) anyAttached = true;

                if (anyAttached) Show(); else Hide();
            }
        }

        /// <summary>
        /// Yielding first lets deferred Destroy calls complete, so child counts reflect removals
        /// made in the same frame.
        /// </summary>
        public async void UpdateVisibilityDeferred() {
            await System.Threading.Tasks.Task.Yield();
            UpdateVisibility();
        }

        private static void Bootstrap() {
            var go = new GameObject("[UISlots]");
            // AddComponent runs Awake right away, which already registers the instance before this
            // assignment.
            _instance = go.AddComponent<UISlots>();
            // Align with runtime toggle option
            if (_instance.dontDestroyOnLoad)
                DontDestroyOnLoad(go);
        }

        private bool BuildCanvas() {
            // Tries a direct child first, then every descendant including inactive ones and the
            // prefab root itself, taking the first name match in hierarchy order.
            Transform FindAttachRoot(string name) {
                var t = canvasRoot.transform.Find(name);
                if (t == null) {
                    // Fallback: search deeper if exact name not found at root level
                    foreach (var child in canvasRoot.GetComponentsInChildren<Transform>(true))
                        if (child.name == name) { t = child; break; }
                }
                return t;
            }

            var selectedPrefab = SelectPrefab();

            if (selectedPrefab == null) {
                Debug.LogError($"[UISlots] No Canvas prefab assigned for mode {_currentMode}. Please assign the corresponding prefab in the UISlots component.");
                return false;
            }

            canvasRoot = Instantiate(selectedPrefab, transform);
            canvasRoot.name = selectedPrefab.name;

            // A missing Canvas is only logged; BuildCanvas still returns true, but _canvas stays
            // null, so Attach keeps queuing and the slot getters return the host.
            _canvas = canvasRoot.GetComponentInChildren<Canvas>(true);
            if (_canvas == null) {
                Debug.LogError("[UISlots] The assigned prefab does not contain a Canvas.");
            }

            _attachRootCenter = FindAttachRoot("AttachRoot_Center");
            _attachRootStack = FindAttachRoot("AttachRoot_Stack");
            _centerContainer = FindAttachRoot("CenterContainer");
            _stackContainer = FindAttachRoot("StackContainer");

            // Fallbacks if slot containers are missing
            if (_attachRootCenter == null) _attachRootCenter = _canvas != null ? _canvas.transform : canvasRoot.transform;

            // Process pending attachments
            if (_pendingAttachments.Count > 0) {
                foreach (var p in _pendingAttachments) {
                    // Replayed in queue order, after all slot lookups, so each entry resolves
                    // against the new canvas.
                    if (p.t != null) PerformAttachment(p.t, p.ws, p.reset, p.slot);
                }
                _pendingAttachments.Clear();
            }

            // Update visibility after build
            UpdateVisibility();

            return true;
        }

        /// <summary>
        /// Logs which mode prefabs are assigned, so a missing one shows up together with
        /// BuildCanvas's own error.
        /// </summary>
        private GameObject SelectPrefab() {
            GameObject selectedPrefab = _currentMode switch {
                UICanvasMode.Phone => phoneCanvasPrefab,
                UICanvasMode.Tablet => tabletCanvasPrefab,
                UICanvasMode.Desktop => desktopCanvasPrefab,
                UICanvasMode.HMD => hmdCanvasPrefab,
                _ => null
            };

            if (selectedPrefab == null) {
                Debug.LogError($"[UISlots] No prefab assigned for mode {_currentMode}. " +
                               $"Assigned: Phone={phoneCanvasPrefab != null}, Tablet={tabletCanvasPrefab != null}, " +
                               $"Desktop={desktopCanvasPrefab != null}, HMD={hmdCanvasPrefab != null}");
            }

            return selectedPrefab;
        }
    }
}
