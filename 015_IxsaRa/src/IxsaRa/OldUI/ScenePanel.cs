/*
 * Runs a clickable scene tile from which a new room is started. It shows the scene name, a
 * user-count text and a preview image kept at 16:9 inside its padding, and recolors itself when
 * selected. A single click asks ApplicationStartControl to create and select a room description
 * for this scene. A second click on the same tile within doubleClickTimer seconds creates the room
 * and starts the session. The text children are taken by hierarchy order, the first as the name
 * and the second as the user count, and the setters look them up lazily.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IxsaRa.Core;
using IxsaRa.Database;
using UnityEngine.EventSystems;

namespace IxsaRa.OldUI
{
    public class ScenePanel : UIBehaviour
    {
        /// <summary>
        /// Scene id sent on a single click; the owning list also matches it to find the tile of the
        /// active room's scene.
        /// </summary>
        private string sceneID;
        private string sceneName;
        private string userCount;

        private RawImage sceneImage;
        private string imgURL = "";
        private float imageAspectRatio = 16f / 9f;
        /// <summary>
        /// Padding subtracted on both sides of the tile before the image size is derived from the
        /// ratio.
        /// </summary>
        private float imagePadding = 15f;

        /// <summary>
        /// Set only by SetSceneName or SetFont; until then the color and resize steps leave the
        /// name text alone.
        /// </summary>
        private TextMeshProUGUI nameText;
        private TextMeshProUGUI userCountText;
        private Button panelButton;

        public Color highlightColor;
        public Color normalColor;

        public Color textHighlightColor;
        public Color textNormalColor;

        /// <summary>
        /// Each tile keeps its own lastClick, so clicks on two different tiles never pair into a
        /// double click.
        /// </summary>
        public float doubleClickTimer = 0.3f;
        private float lastClick = 0f;

        protected override void OnEnable()
        {
            panelButton = GetComponent<Button>();
            panelButton.onClick.AddListener(SelectScene);

            if (sceneImage == null)
            {
                sceneImage = GetComponentsInChildren<RawImage>()[0];
            }
            if (userCountText == null)
            {
                // Index 1 expects the user-count text to be the second TextMeshProUGUI below the
                // tile.
                userCountText = GetComponentsInChildren<TextMeshProUGUI>()[1];
            }


            if (nameText != null)
            {
                nameText.color = textNormalColor;
            }

        }

        protected override void OnDisable()
        {
            panelButton.onClick.RemoveListener(SelectScene);
        }

        protected override void OnRectTransformDimensionsChange()
        {
            // A 400 by 320 tile gives an image 370 wide and 370 / 1.777... = 208.125 high, leaving
            // 370 by 320 - 30 - 208.125 = 81.875 for the name.
            float width = GetComponent<RectTransform>().rect.width - 2 * imagePadding;
            float height = width / imageAspectRatio;

            sceneImage.rectTransform.sizeDelta = new Vector2(width, height);

            if (nameText != null)
            {
                float textWidth = GetComponent<RectTransform>().rect.width - 2 * imagePadding;
                float textHeight = GetComponent<RectTransform>().rect.height - 2 * imagePadding - height;

                nameText.rectTransform.sizeDelta = new Vector2(textWidth, textHeight);
            }
        }

        public void SetSceneID(string id)
        {
            this.sceneID = id;
        }
        public string GetSceneID()
        {
            return this.sceneID;
        }

        public void SetSceneName(string newName)
        {
            this.sceneName = newName;
            if (nameText == null)
            {
                nameText = GetComponentsInChildren<TextMeshProUGUI>()[0];
            }
            nameText.SetText(this.sceneName);
        }

        public void SetFont(TMP_FontAsset newFont)
        {
            if (nameText == null)
            {
                nameText = GetComponentsInChildren<TextMeshProUGUI>()[0];
            }
            nameText.font = newFont;
        }

        public void SetUsers(string users)
        {
            this.userCount = users;
            if (userCountText == null)
            {
                userCountText = GetComponentsInChildren<TextMeshProUGUI>()[1];
            }
            userCountText.text = this.userCount;
        }

        public string GetName()
        {
            return this.sceneName;
        }

        private void SelectScene()
        {
            float time = Time.time;
            // Unlike a room tile, this check does not look at the active selection. Any two clicks
            // on this tile within the window, such as at 2.10 s and 2.35 s, start a session.
            if (time - lastClick < doubleClickTimer)
            {
                ApplicationStartControl.instance.CreateNewRoomAndStartSession();
            }
            else
            {
                ApplicationStartControl.instance.CreateAndSelectRoomDescription(sceneID);
            }
            // Stored after either branch, so a third quick click pairs with the second.
            lastClick = time;
        }

        public void SetImageURL(string newURL, string imgCacheName = "")
        {
            imgURL = newURL;

            // load cached data if present
            DataCacheManager.instance.GetImage(newURL, DataCacheManager.instance.previewImageCachePath, imgCacheName, (Texture2D tex) => { sceneImage.texture = tex; });
        }

        public void ButtonIsSelected(bool selected)
        {
            if (selected)
            {
                if (nameText != null)
                {
                    nameText.color = textHighlightColor;
                }
                // The background Image on the tile object takes the highlight color, and the name
                // text follows only if it has been resolved.
                GetComponent<Image>().color = highlightColor;
            }
            else
            {
                if (nameText != null)
                {
                    nameText.color = textNormalColor;
                }
                GetComponent<Image>().color = normalColor;
            }
        }

        /// <summary>
        /// Counts how many of the four corners fall inside the screen's pixel rectangle, comparing
        /// world x and y directly with pixel bounds. The upper screen edges are exclusive under
        /// Rect.Contains.
        /// </summary>
        public int VisibleCorners()
        {
            // get the screen rect in screen coordinates
            Rect viewportRect = new Rect(0, 0, Screen.width, Screen.height);

            // get the object's world corners
            Vector3[] worldCorners = new Vector3[4];
            GetComponent<RectTransform>().GetWorldCorners(worldCorners);

            // check if each of the corners is in the viewport
            int visibleCorners = 0;
            for (int i = 0; i < worldCorners.Length; i++)
            {
                if (viewportRect.Contains(worldCorners[i]))
                {
                    visibleCorners++;
                }
            }

            return visibleCorners;
        }

    }

}
