using System;
using TelneMex;
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class UIImageButton : UIButton
    {
        public string initalImagePath;
        public Image image;
        NetworkProperty<string> imageAssetPath;

        private NetworkProperty<Color> imageColor;
        
        
        protected override void Awake()
        {
            // An Image assigned in the inspector is kept; the child search is only a fallback.
            if (image == null)
                image = GetComponentInChildren<Image>();
            imageAssetPath = new NetworkProperty<string>(ApplyImage, initalImagePath);
            if (!string.IsNullOrWhiteSpace(initalImagePath))
                ApplyImage(initalImagePath);
            imageColor = new NetworkProperty<Color>(ApplyImageColor, image.color);
            AddProperty("imageAssetPath", imageAssetPath);
            AddProperty("imageColor", imageColor);
            base.Awake();
        }

        public void SetImage(string path)
        {
            // Blank paths are dropped, so the image cannot be cleared through this method.
            if (string.IsNullOrWhiteSpace(path))
                return;
            imageAssetPath.Set(path);
        }

        public void SetImageColor(Color color)
        {
            imageColor.Set(color);
        }

        private void ApplyImage(string path)
        {
            // A null path is ignored, while an empty one falls through to Resources.Load and its
            // warning.
            if (path == null) 
                return;
            if (path.StartsWith("http://") || path.StartsWith("https://"))
            {
                image.GetComponent<ImageDownloader>().DownloadImage(path, ChangeImageSprite);
            }
            else
            {
                Sprite s = Resources.Load<Sprite>(path);
                if (s != null)
                    image.sprite = s;
                else 
                    Debug.LogWarning("Sprite " + path + " does not exist!");
            }
        }
        
        private void ApplyImageColor(Color color)
        {
            this.image.color = color;
        }


        private void ChangeImageSprite(Texture2D tex)
        {
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);

            // Same sizing as UIImage: texture height over width, times this element's width, times
            // 0.9.
            var height = (float)sprite.texture.height / (float)sprite.texture.width * GetComponent<RectTransform>().rect.width * 0.9f;
            image.transform.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            image.GetComponent<Image>().sprite = sprite;
        }
    }
}
