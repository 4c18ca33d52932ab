using TelneMex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxsaRa.UI;

/// <summary>
/// The picture field of an annotation: adds the "image" property (the picture's path) to the
/// annotation that collects it and shows that picture on the Image below it, as UIImage does for
/// its own object. An empty path hides the Image.
/// </summary>
public class ImageProperty : NetworkBehaviour
{
    public UnityEvent<string> imagePathChanged = new UnityEvent<string>();
    public UnityEvent imageLoaded = new UnityEvent();

    private NetworkProperty<string> imagePath;
    private Image image;

    public override void Register(NetworkObject networkObject)
    {
        image = GetComponentInChildren<Image>(true);
        networkObject.AddProperty("image", imagePath = new NetworkProperty<string>(ApplyImagePath, ""));
    }

    private void ApplyImagePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            image.sprite = null;
            image.gameObject.SetActive(false);
            imageLoaded.Invoke();
        }
        else if (path.Contains("https"))
        {
            image.gameObject.SetActive(true);
            image.GetComponent<ImageDownloader>().DownloadImage(path, texture =>
            {
                image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                imageLoaded.Invoke();
            });
        }
        else
        {
            image.sprite = Resources.Load<Sprite>(path);
            image.gameObject.SetActive(image.sprite != null);
            imageLoaded.Invoke();
        }
        imagePathChanged.Invoke(path);
    }
}
