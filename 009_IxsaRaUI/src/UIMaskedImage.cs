/*
 * Shows an image inside a ScrollRect and shares its source path and size through the network
 * properties "imageAssetPath" and "dimensions". Paths containing "https" are downloaded through
 * the ImageDownloader on the Image's object, and other paths are loaded from Resources. Pressing
 * the pointer on the element takes ownership. SetScrollPosition moves the scroll rect locally and
 * is not written to any property.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TelneMex;

namespace IxsaRa.UI
{
    public class UIMaskedImage : NetworkUIElement, IPointerDownHandler
    {
        public Image image;

        protected NetworkProperty<string> imageAssetPath;
        protected NetworkProperty<Vector2> dimensions;

        ImageDownloader imageDownloader;
        public string initalImagePath;

        protected ScrollRect scrollRect;

        protected override void Awake()
        {
            // The first ScrollRect on this object or its children is used.
            scrollRect = gameObject.GetComponentInChildren<ScrollRect>();
            // The initial path is applied here, before imageDownloader is fetched at the end of
            // Awake. That is why ApplyImage looks the downloader up itself when it is still null.
            imageAssetPath = new NetworkProperty<string>(ApplyImage, initalImagePath);
            if (!string.IsNullOrWhiteSpace(initalImagePath))
                ApplyImage(initalImagePath);
            // Dimensions start from the Image's current rect width and height.
            dimensions = new NetworkProperty<Vector2>(ApplyDimensions, new Vector2(image.rectTransform.rect.width, image.rectTransform.rect.height));
            AddProperty("imageAssetPath", imageAssetPath);
            AddProperty("dimensions", dimensions);
            base.Awake();
            imageDownloader = image.gameObject.GetComponent<ImageDownloader>();
        }

        protected override void Start()
        {
            base.Start();
        }

        void Update()
        {

        }

        public void SetImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            imageAssetPath.Set(path);
        }

        private void ApplyImage(string path)
        {
            // Any path containing "https" anywhere is downloaded, unlike UIImageButton's prefix
            // check. Blank paths are already filtered out by SetImage.
            if (path.Contains("https"))
            {
                if (imageDownloader == null)
                    imageDownloader = image.gameObject.GetComponent<ImageDownloader>();
                imageDownloader.DownloadImage(path, ChangeImageSprite);
            }
            else
            {
                Sprite s = Resources.Load<Sprite>(path);
                // A failed lookup keeps the current sprite and only logs a warning.
                if (s != null) image.sprite = s;
                else Debug.LogWarning("Sprite " + path + " does not exist!");
            }
        }


        public void OnPointerDown(PointerEventData eventData)
        {
            TakeOwnership();
        }

        public void SetDimensions(Vector2 vec)
        {
            dimensions.Set(vec);
        }

        private void ApplyDimensions(Vector2 vec)
        {
            // sizeDelta matches the rect size only when the Image's anchors meet at one point.
            image.rectTransform.sizeDelta = vec;
        }

        private void ChangeImageSprite(Texture2D tex)
        {
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            image.sprite = sprite;
        }

        /// <summary>
        /// Change the image position in the scroll rect
        /// </summary>
        public void SetScrollPosition(Vector2 pos)
        {
            // Without assigned content the position is left unchanged and a warning is logged.
            if (scrollRect.content == null)
            {
                Debug.LogWarning("ScrollRect content not assigned (yet) " + scrollRect + " to set position " + pos);
                return;
            }

            // Each axis of normalizedPosition runs from 0 to 1.
            scrollRect.normalizedPosition = pos;
        }
    }
}
