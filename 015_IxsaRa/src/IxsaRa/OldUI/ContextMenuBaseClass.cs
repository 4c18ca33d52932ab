/*
 * Builds and runs a radial context menu on its own network canvas. Callers queue button specs with
 * AddButton, then InitRadialButtons lays them out as a center button plus a ring and wires hover
 * tracking. OpenContextMenu places and shows the canvas and sets the ray pointer to hit UI only.
 * RayUpdate feeds it rays, and CloseContextMenu runs the action of the interactable button the ray
 * last entered, then hides the canvas. While activeSubContextMenu is set, open, close and ray
 * calls go to that nested menu instead. An optional non-interactive icon canvas shows the menu's
 * sprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using UnityEngine.EventSystems;

namespace IxsaRa.OldUI
{
    public class ContextMenuBaseClass : MonoBehaviour
    {
        /// <summary>
        /// OpenContextMenu pushes these ray settings into rayPointer each time the menu opens.
        /// </summary>
        [Header("FunctionalitySelector Ray Settings")]
        [Tooltip("Ray Length [m]")]
        [Range(0.1f, 2f)]
        public float rayLength = 0.5f;

        [Tooltip("Ray Width [m]")]
        [Range(0.01f, 0.05f)]
        public float rayWidth = 0.01f;

        [Tooltip("Intersection Sphere Size [m]")]
        [Range(0.01f, 0.1f)]
        public float intersectionSphereSize = 0.015f;

        /// <summary>
        /// This pointer is enabled on open and disabled on close. It must be assigned before either
        /// call, since both use it directly.
        /// </summary>
        public IxsaRa.RayPointer.RayPointer rayPointer;

        /// <summary>
        /// Chooses how Start builds the icon: true makes a screen-space overlay icon in the
        /// top-right corner, false a small world-space icon beside this object.
        /// </summary>
        public bool screenSpaceMenuFlag;

        /// <summary>
        /// Start builds the icon canvas only when this is non-null. Otherwise menuIconCanvas stays
        /// null and EnableMenuIcon does nothing.
        /// </summary>
        public string contextMenuIconSpritePath = null;

        /// <summary>
        /// OpenContextMenu sets this true and CloseContextMenu sets it false, on this menu even
        /// when the call is forwarded to a sub menu.
        /// </summary>
        public bool enabledFlag = false;

        /// <summary>
        /// Start creates this under the MenuManager instance when one exists, so it need not be a
        /// child of this object. OnDestroy removes it explicitly.
        /// </summary>
        public NetworkCanvas menuCanvas;

        public NetworkCanvas menuIconCanvas = null;

        /// <summary>
        /// Width and height of the center button, in canvas units.
        /// </summary>
        private float iconSize = 60f;

        /// <summary>
        /// Button specs in layout order. Index 0 becomes the center button and the rest form the
        /// ring. InitRadialButtons fills in each entry's gameObject.
        /// </summary>
        List<RadialButtonStruct> radialButtonStructs = new List<RadialButtonStruct>();

        /// <summary>
        /// Panels created by InitRadialButtons. Each panel holds one button, so destroying a panel
        /// also removes its button.
        /// </summary>
        List<GameObject> toolEntryComponentsList = new List<GameObject>();

        /// <summary>
        /// Canvas scale factor. At 0.001, 1000 canvas units span one unit of the parent's space, so
        /// a 250-wide button is 0.25 units and a ring radius of 0.14 becomes 140 canvas units.
        /// </summary>
        private float internalMenuScale = 0.001f;

        /// <summary>
        /// While this is set, open, close and ray calls are passed to this nested menu instead of
        /// being handled here.
        /// </summary>
        public ContextMenuBaseClass activeSubContextMenu = null;

        /// <summary>
        /// Set on a nested menu to point back at its opener. CloseContextMenu clears both links.
        /// </summary>
        public ContextMenuBaseClass activeParentContextMenu = null;

        public virtual void Start()
        {
            GameObject canvasGO;
            // With a MenuManager present, the canvas is parented there and does not move with this
            // object.
            if (MenuManager.instance != null)
                canvasGO = MenuManager.instance.gameObject;
            else
                canvasGO = this.gameObject;

            canvasGO = Instantiate(Resources.Load("UIElements/NetworkCanvas", typeof(GameObject)), canvasGO.transform, false) as GameObject;
            menuCanvas = canvasGO.GetComponent<NetworkCanvas>();            
            menuCanvas.transform.localScale = new Vector3(internalMenuScale, internalMenuScale, internalMenuScale);

            if (contextMenuIconSpritePath != null)
            {
                if(screenSpaceMenuFlag)
                {
                    GameObject navigationContextMenuIconGO = Instantiate(Resources.Load("UIElements/NetworkCanvas", typeof(GameObject)), this.transform, false) as GameObject;
                    navigationContextMenuIconGO.name += "_NavigationContextMenuIcon";
                    menuIconCanvas = navigationContextMenuIconGO.GetComponent<NetworkCanvas>();
                    menuIconCanvas.SetRenderMode(UnityEngine.RenderMode.ScreenSpaceOverlay);

                    navigationContextMenuIconGO = Instantiate(Resources.Load("UIElements/NetworkPanel", typeof(GameObject)), navigationContextMenuIconGO.transform, false) as GameObject;
                    navigationContextMenuIconGO.name += "_NavigationContextMenuIcon";
                    NetworkPanel navigationContextMenuIconPanel = navigationContextMenuIconGO.GetComponent<NetworkPanel>();
                    // A 25 by 25 panel anchored and pivoted at the top-right corner, shifted 25
                    // units left.
                    navigationContextMenuIconPanel.SetDimensions(new Vector2(25f, 25f));
                    navigationContextMenuIconPanel.SetTransform(pos: new Vector3(-25f, 0f, 0f));
                    navigationContextMenuIconPanel.SetAnchor(new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f));

                    navigationContextMenuIconGO = Instantiate(Resources.Load("UIElements/NetworkButton", typeof(GameObject)), navigationContextMenuIconGO.transform, false) as GameObject;
                    navigationContextMenuIconGO.name += "_NavigationContextMenuIcon";
                    NetworkButton navigationContextMenuIconButton = navigationContextMenuIconGO.GetComponent<NetworkButton>();
                    navigationContextMenuIconButton.SetDimensions(new Vector2(25f, 25f));
                    navigationContextMenuIconButton.SetText("");
                    navigationContextMenuIconButton.SetImage(contextMenuIconSpritePath);
                    navigationContextMenuIconButton.SetInteractable(false);

                    // The icon starts hidden; EnableMenuIcon shows or hides it.
                    menuIconCanvas.SetEnableFlag(false);
                }
                else
                {
                    GameObject navigationContextMenuIconGO = Instantiate(Resources.Load("UIElements/NetworkCanvas", typeof(GameObject)), this.transform, false) as GameObject;
                    navigationContextMenuIconGO.name += "_NavigationContextMenuIcon";
                    menuIconCanvas = navigationContextMenuIconGO.GetComponent<NetworkCanvas>();
                    // Offset in this object's local space, placing the icon beside the object.
                    menuIconCanvas.SetTransform(pos: new Vector3(-0.12f, 0.04f, 0f));

                    navigationContextMenuIconGO = Instantiate(Resources.Load("UIElements/NetworkPanel", typeof(GameObject)), navigationContextMenuIconGO.transform, false) as GameObject;
                    navigationContextMenuIconGO.name += "_NavigationContextMenuIcon";
                    NetworkPanel navigationContextMenuIconPanel = navigationContextMenuIconGO.GetComponent<NetworkPanel>();
                    navigationContextMenuIconPanel.SetDimensions(new Vector2(40f, 40f));

                    navigationContextMenuIconGO = Instantiate(Resources.Load("UIElements/NetworkButton", typeof(GameObject)), navigationContextMenuIconGO.transform, false) as GameObject;
                    navigationContextMenuIconGO.name += "_NavigationContextMenuIcon";
                    NetworkButton navigationContextMenuIconButton = navigationContextMenuIconGO.GetComponent<NetworkButton>();
                    navigationContextMenuIconButton.SetDimensions(new Vector2(40f, 40f));
                    navigationContextMenuIconButton.SetText("");
                    navigationContextMenuIconButton.SetImage(contextMenuIconSpritePath);
                    navigationContextMenuIconButton.SetInteractable(false);
                    menuIconCanvas.SetEnableFlag(false);
                }
            }
        }

        void OnDestroy()
        {
            DestroyImmediate(menuCanvas.gameObject);

            if (menuIconCanvas != null)
                DestroyImmediate(menuIconCanvas.gameObject);
        }

        public void AddCenterButton()
        {
            // Queues an interactable button labeled "-" whose action is Close. Call it before any
            // other AddButton if it should take index 0, the center slot.
            AddButton("-", iconSize, iconSize, .14f, "", true, Close);
        }

        public virtual void OpenContextMenu(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            enabledFlag = true;
            
            // With a sub menu active, the call is forwarded to it and returns before the ray
            // pointer is touched.
            if(activeSubContextMenu != null)
            {
                activeSubContextMenu.OpenContextMenu(pos, rot, scale);
                return;
            }
            else
            {
                // The transform is applied only while the canvas is hidden, so calling again while
                // open leaves the menu where it was. The scale is multiplied by internalMenuScale.
                if (!menuCanvas.gameObject.activeSelf)
                {
                    menuCanvas.SetEnableFlag(true);
                    menuCanvas.SetTransform(pos, rot, scale * internalMenuScale);
                }
            }

            //set ray pointer settings
            rayPointer.Enable(true);
            rayPointer.EnableRayPointerVisualization(true);
            // Turning off geometry raycasts means the ray only hits UI, which drives the buttons'
            // pointer enter and exit events.
            rayPointer.EnableGeometryRaycast(false);
            rayPointer.EnableUIRaycast(true);
            rayPointer.SetRayLength(rayLength);
            rayPointer.SetRayWidth(rayWidth);
            rayPointer.SetIntersectionSphereSize(intersectionSphereSize);
        }

        public void CloseContextMenu()
        {
            enabledFlag = false;

            // Forwards to the nested menu, which handles its own unlinking and action.
            if (activeSubContextMenu != null)
            {
                activeSubContextMenu.CloseContextMenu();
                return;
            }

            // A nested menu detaches from its parent, so the parent's later calls stop forwarding
            // to it.
            if(activeParentContextMenu != null)
            {
                activeParentContextMenu.activeSubContextMenu = null;
                activeParentContextMenu = null;
            }
            
            EnableMenuIcon(false);
            rayPointer.Enable(false);
            rayPointer.EnableRayPointerVisualization(false);
            // Closing is the selection step. The hovered button's action runs now, and the canvas
            // is hidden whether or not a button was hovered.
            TriggerSelectedAction();
        }

        /// <summary>
        /// Passes the ray on to the active sub context menu or casts it with the ray pointer.
        /// </summary>
        public void RayUpdate(Ray ray, float? pickDist = null, Vector3? feedbackRayOrigin = null)
        {
            if(activeSubContextMenu != null)
            {
                activeSubContextMenu.RayUpdate(ray, pickDist, feedbackRayOrigin);
                return;
            }

            rayPointer.Raycast(ray, pickDist, feedbackRayOrigin);
        }

        public void EnableMenuIcon(bool flag)
        {
            if(menuIconCanvas == null)
                return;

            menuIconCanvas.SetEnableFlag(flag);
        }

        public void ClearAllButtons()
		{
			// Specs are dropped and panels destroyed. Destroy takes effect at the end of the
			// frame, so old buttons remain until then.
			radialButtonStructs.Clear();
			foreach (GameObject o in toolEntryComponentsList)
			{
				Destroy(o);
            }
		}

		/// <summary>
		/// Only records a spec. Buttons queued after InitRadialButtons do not appear until it runs
		/// again, and that rebuilds every queued spec.
		/// </summary>
		public void AddButton(string label = "", float width = 250f, float height = 100f, float radius = .14f, string imagePath = "", bool interactableFlag = true, Action function = null)
		{
			radialButtonStructs.Add(new RadialButtonStruct(label, width, height, radius, imagePath, interactableFlag, function));
        }

        /// <summary>
        /// Spec for one button plus the button object created for it. As a struct it is copied on
        /// read, so InitRadialButtons writes the changed copy back into the list.
        /// </summary>
        public struct RadialButtonStruct
        {
            public string label;
            public float width;
            public float height;
            public float radius;
            public string imagePath;
            public bool interactableFlag;
            public Action function;
            public GameObject gameObject;

            public RadialButtonStruct(string label, float width, float height, float radius, string imagePath, bool interactableFlag = true, Action function = null, GameObject gameObject = null)
            {
                this.label = label;
                this.width = width;
                this.height = height;
                this.radius = radius;
                this.imagePath = imagePath;
                this.interactableFlag = interactableFlag;
                this.function = function;
                this.gameObject = gameObject;
            }
        };

        public void InitRadialButtons()
        {
            for (int i = 0; i < radialButtonStructs.Count; i++)
            {
                RadialButtonStruct item = radialButtonStructs[i];
                string label = item.label;

                // An image replaces the shown text. The spec keeps its label, so name lookup still
                // works.
                if (item.imagePath != "")
                    label = "";

                Vector3 localPos = Vector3.zero;
                // Index 0 stays at the canvas center. The others are spaced evenly on a circle,
                // starting straight up and turning counter-clockwise. With five specs the step is
                // 360/4 = 90 degrees: index 1 sits at (0, r), 2 at (-r, 0), 3 at (0, -r) and 4 at
                // (r, 0), where r = radius * 1000. With one spec the division is never reached.
                if(i > 0)
                {
                    localPos = (Quaternion.Euler(0f, 0f, (360f / (radialButtonStructs.Count - 1)) * (i - 1))) * new Vector3(0f, item.radius * 1000f, 0f);
                }

                GameObject go, buttonGO;
                InitRadialButton(i.ToString(), label, item.width, item.height, localPos, item.imagePath, item.interactableFlag, out go, out buttonGO);
                if (go != null && buttonGO != null)
                {
                    item.gameObject = buttonGO;
                    radialButtonStructs[i] = item;

                    // Hover listeners go on the button, not the panel, so hoveredButton matches
                    // the gameObject stored in the spec.
                    AddButtonListeners(buttonGO);
                    toolEntryComponentsList.Add(go);
                }
            }
        }

        /// <summary>
        /// Builds a panel under the menu canvas at localPos and a same-sized button inside it. The
        /// panel is returned through npGO and the button through nbGO, both named with the suffix
        /// buttonName.
        /// </summary>
        void InitRadialButton(string buttonName, string buttonLabel, float width, float height, Vector3 localPos, string imagePath, bool interactableFlag, out GameObject npGO, out GameObject nbGO)
        {      
            npGO = Instantiate(Resources.Load("UIElements/NetworkPanel", typeof(GameObject)), menuCanvas.transform, false) as GameObject;
            npGO.name += "_" + buttonName;          
            NetworkPanel np = npGO.GetComponent<NetworkPanel>();
            np.SetDimensions(new Vector2(width, height));
            np.SetTransform(pos: localPos);

            nbGO = Instantiate(Resources.Load("UIElements/NetworkButton", typeof(GameObject)), np.transform, false) as GameObject;
            nbGO.name += "_" + buttonName;
            NetworkButton nb = nbGO.GetComponent<NetworkButton>();
			nb.SetText(buttonLabel);
			nb.SetImage(imagePath);
			nb.SetDimensions(new Vector2(width, height));
			nb.SetInteractable(interactableFlag);
        }

        void AddButtonListeners(GameObject go)
        {          
            // PointerEnter sets hoveredButton and PointerExit clears it when the ray leaves that
            // button.
            EventTrigger trigger = go.AddComponent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.PointerEnter;
            entry.callback.AddListener((eventData) => { OnButtonEnter(go); });
            trigger.triggers.Add(entry);

            EventTrigger.Entry exitEntry = new EventTrigger.Entry();
            exitEntry.eventID = EventTriggerType.PointerExit;
            exitEntry.callback.AddListener((eventData) => { if (hoveredButton == go) hoveredButton = null; });
            trigger.triggers.Add(exitEntry);
        }

        /// <summary>
        /// Returns null when idx is past the end or the spec's button has not been created yet.
        /// </summary>
        GameObject GetRadialButton(int idx)
        {
            if (radialButtonStructs.Count == 0 || idx >= radialButtonStructs.Count)
                return null;

            return radialButtonStructs[idx].gameObject;
        }

        /// <summary>
        /// Matches on the spec's label, so image buttons with cleared text can still be found. When
        /// labels repeat, the first match wins.
        /// </summary>
        GameObject GetRadialButton(string name)
        {
            foreach (RadialButtonStruct item in radialButtonStructs)
            {
                if (item.label == name)
                    return item.gameObject;
            }

            return null;
        }

        /// <summary>
        /// The interactable button the ray is currently over, or null. TriggerSelectedAction reads
        /// and clears it.
        /// </summary>
        GameObject hoveredButton;

        public void OnButtonEnter(GameObject go)
        {
            // Non-interactable buttons never become the hovered one, so closing while over them
            // selects nothing.
            if (go.GetComponent<NetworkButton>().GetInteractable())
                hoveredButton = go;
        }

        /// <summary>
        /// Hides the canvas only; it leaves the ray pointer and sub menu links alone.
        /// </summary>
        private void Close()
        {
            menuCanvas.SetEnableFlag(false);
        }

        /// <summary>
        /// Trigger action that is associated with a button in the tool wheel.
        /// </summary>
        public void TriggerSelectedAction()
        {
            // With nothing hovered, the menu is just hidden.
            if (hoveredButton == null)
            {
                this.Close();
                return;
            }

            foreach (RadialButtonStruct item in radialButtonStructs)
            {
                // hoveredButton is cleared before the action runs, so anything the action does
                // starts with no selection.
                if (hoveredButton == item.gameObject)
                {
                    // A button added without a function does nothing here.
                    hoveredButton = null;
                    item.function?.Invoke();

                    // Resets the button's highlight so it looks normal the next time the menu is
                    // shown.
                    item.gameObject.GetComponent<NetworkButton>().SetItemState(NetworkUIElement.ItemState.NORMAL);

                    // Delegates compare equal when target and method match. A button whose action
                    // is this menu's Close, like the center button, is therefore not closed a
                    // second time.
                    if (item.function != new Action(Close))
                    {
                        this.Close();
                    }

                    break;
                }
            }
        }
    }
}
