/*
 * Shows an image in a UI element and shares its source path and tint colour through two network
 * properties, registered as "imageAssetPath" and "imageColor". ApplyImage is the callback for the
 * path property. It hides the image for an empty path, downloads the image when the path contains
 * "https", and otherwise loads a sprite from Resources. Once a sprite is in place,
 * UpdateAspectRatio raises imageLoaded, waits, copies the sprite's width-to-height ratio into an
 * AspectRatioFitter and then rebuilds the enclosing canvas layout. SetImage takes ownership before
 * writing the path, while SetImageColor writes the colour without taking it.
 */
using System.Collections;
using TelneMex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using WebSocketSharp;

namespace IxsaRa.UI
{
    public class UIImage : NetworkHierarchyObject
    {
        NetworkProperty<string> imageAssetPath;
        public UnityEvent<string> imagePathChanged = new UnityEvent<string>();
        public UnityEvent imageLoaded = new UnityEvent();
        
        public Image image;
        public string initalImagePath;

        private NetworkProperty<Color> imageColor;


        protected override void Awake()
        {
            // The first Image on this object or its children is used, and one must exist because
            // image.color is read a few lines below.
            image = gameObject.GetComponentInChildren<Image>();
            // The initial path is both the property's starting value and, if not blank, applied
            // directly on the next line.
            imageAssetPath = new NetworkProperty<string>(ApplyImage, initalImagePath);
            if (!string.IsNullOrWhiteSpace(initalImagePath))
                ApplyImage(initalImagePath);
            // The colour property starts from the colour the Image already has.
            imageColor = new NetworkProperty<Color>(ApplyImageColor, image.color);
            AddProperty("imageAssetPath", imageAssetPath);
            AddProperty("imageColor", imageColor);
            base.Awake();
        }

        public void SetImage(string path)
        {
            // Ownership is taken before the write, and SetIfChanged skips the write when the path
            // is unchanged.
            TakeOwnership();
            imageAssetPath.SetIfChanged(path);
        }

        private void ApplyImage(string path)
        {
            // A null or empty path clears the sprite, hides the image object and still raises
            // imageLoaded. A path of only spaces is not caught here and goes on to Resources.Load.
            if (path.IsNullOrEmpty())
            {
                image.sprite = null;
                image.gameObject.SetActive(false);
                imageLoaded.Invoke();
            }
            else if (path.Contains("https"))
            {
                // The image object is switched back on here because an earlier empty path may have
                // hidden it.
                if (!image.gameObject.activeSelf)
                    image.gameObject.SetActive(true);
                // The ImageDownloader must sit on the same GameObject as the Image, and
                // ChangeImageSprite receives the downloaded texture.
                image.GetComponent<ImageDownloader>().DownloadImage(path, ChangeImageSprite);
            }
            else
            {
                // The result is assigned even when null, so a missing resource leaves the image
                // without a sprite and logs a warning. Only a found sprite activates the object
                // and starts the aspect-ratio pass.
                Sprite s = Resources.Load<Sprite>(path);

                image.sprite = s;
                if(s == null)
                {
                    Debug.LogWarning("Sprite " + path + " does not exist!");
                }
                else
                {
                    image.gameObject.SetActive(true);
                    StartCoroutine(UpdateAspectRatio());
                }
            }
            // Raised for every path, including empty ones; for downloads it fires before the
            // texture arrives.
            imagePathChanged.Invoke(path);
        }

        public void SetImageColor(Color color)
        {
            imageColor.Set(color);
        }

        private void ApplyImageColor(Color color)
        {
            this.image.color = color;
        }


        private void ChangeImageSprite(Texture2D tex)
        {
            // The sprite covers the whole texture, with its pivot at the centre and 100 pixels per
            // unit.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);

            // Height is the texture's height-to-width ratio times this element's width times 0.9.
            // For example, a 400x200 texture in a 500-wide element gives 0.5 × 500 × 0.9 = 225.
            var height = (float)sprite.texture.height / (float)sprite.texture.width * GetComponent<RectTransform>().rect.width * 0.9f;
            image.transform.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            image.sprite = sprite;

            StartCoroutine(UpdateAspectRatio());
        }

        public string GetImageAssetPath()
        {
            return imageAssetPath.Get();
        }

        IEnumerator UpdateAspectRatio()
        {
            // imageLoaded fires before the wait, so listeners run before the aspect ratio is set.
            imageLoaded.Invoke();

            yield return new WaitForSeconds(0.2f);

            
            AspectRatioFitter aspectRatio = image.gameObject.GetComponent<AspectRatioFitter>();
            if (aspectRatio != null && image.sprite != null)
            {
                // A zero-width sprite rect restarts the coroutine, which waits another 0.2 s and
                // raises imageLoaded again each round.
                if(image.sprite.rect.width == 0)
                {
                    StartCoroutine(UpdateAspectRatio());
                }
                else
                {
                    // The ratio is width over height; a 400x200 sprite gives 2.
                    aspectRatio.aspectRatio = image.sprite.rect.width / image.sprite.rect.height;
                    // The layout is rebuilt only when a Canvas exists among the parents, because
                    // RebuildLayoutWithWait looks that Canvas up.
                    if(GetComponentInParent<Canvas>() != null) { 
                        StartCoroutine(RebuildLayoutWithWait());
                    }
                }

            }
            
        }

        /// <summary>
        /// With no time given, as in UpdateAspectRatio's call, the rebuild waits for the end of the
        /// frame. Otherwise it waits that many seconds.
        /// </summary>
        IEnumerator RebuildLayoutWithWait(float? time = null)
        {
            if (time != null)
            {
                yield return new WaitForSeconds((float)time);
            }
            else
            {
                yield return new WaitForEndOfFrame();
            }

            // The whole parent canvas rect is rebuilt, not just this element.
            LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponentInParent<Canvas>().GetComponent<RectTransform>());
        }

    }

}
