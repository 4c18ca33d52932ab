using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The image shown by an annotation field: its source path, with events when the path changes and
/// when the image has arrived.
/// </summary>
public class ImageProperty : MonoBehaviour
{
    public UnityEvent<string> imagePathChanged = new UnityEvent<string>();
    public UnityEvent imageLoaded = new UnityEvent();

    private string imagePath = "";

    public string GetImagePath() => imagePath;

    public void SetImagePath(string path)
    {
        if (path == imagePath)
        {
            return;
        }
        imagePath = path;
        imagePathChanged.Invoke(path);
    }

    public void SetImageLoaded()
    {
        imageLoaded.Invoke();
    }
}
