/*
 * Saves a PNG of the screen when the "ScreenshotKey" input action is pressed. Presses are ignored
 * while ApplicationManager reports a selected input field or the disk cache path is empty. Files
 * go to a "screenshots" folder under DataCacheManager's disk cache path, and Start deletes that
 * folder, so screenshots from earlier runs are removed. CaptureScreenshot is a separate path: it
 * renders the main camera off screen and returns JPG bytes without writing a file.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using IxsaRa.Core;

namespace IxsaRa.Utility
{
    public class ScreenshotTool : MonoBehaviour
    {
        public static ScreenshotTool instance;

        bool screenshotEnabled = true;
        InputAction screenshotKeyAction;

        void Awake()
        {
            // A second instance is not destroyed: it keeps handling the key too, while instance
            // keeps pointing to the first.
            if (instance == null)
            {
                instance = this;
            }
            // ApplicationManager.instance must already be set when this Awake runs.
            screenshotKeyAction = ApplicationManager.instance.ixsaraIA.FindAction("ScreenshotKey");
        }

        void Start()
        {
            ApplicationManager.instance.inputFieldSelectedEvent.AddListener(
                delegate(bool selected)
                {
                    // Typing into a selected input field must not trigger screenshots, so the key
                    // is ignored until deselection.
                    screenshotEnabled = !selected;
                });

            ClearScreenshots();
        }

        // Update is called once per frame
        void Update()
        {
            if (null != ApplicationManager.instance)
            {
                if (screenshotEnabled)
                {
                    if (screenshotKeyAction.WasPressedThisFrame())
                    {
                        if ("" != DataCacheManager.instance.diskCachePath)
                        {
                            TakeScreenshot();
                        }
                    }
                }
            }
        }

        void TakeScreenshot()
        {
            string path = Path.Combine(DataCacheManager.instance.diskCachePath, "screenshots");
            Directory.CreateDirectory(path);
            DateTime time = DateTime.Now;
            // Names have one-second resolution, so two presses within the same second produce the
            // same file path.
            string incrementalFilenameExtention = time.ToString("yyyy-MM-dd-HH-mm-ss");
            string filepath = Path.Combine(path, "Screenshot_" + incrementalFilenameExtention + ".png");
            Debug.Log("Sceenshot.Update(): Taking screenshot and saving to " + filepath);
            ScreenCapture.CaptureScreenshot(filepath);
        }

        //// Returns a sets of bytes, ready to be compressed
        public byte[] CaptureScreenshot(int width = 0, int height = 0)
        {
            // set default size, based on the current screen
            if(width == 0)
            {
                // A width or height of 0 falls back to the current screen size.
                width = Screen.width;
            }

            if (height == 0)
            {
                height = Screen.height;
            }

            Camera cam = Camera.main;
            // Configure the texture. If you're working on a retina display (e.g. macbook) you'll need
            // to account for the increase in pixel-density.
            RenderTexture texture = new RenderTexture(width, height, 24);
            Texture2D capture = new Texture2D(width, height, TextureFormat.RGB24, false);
            // Redirects the main camera into the texture, so Camera.main must exist.
            cam.targetTexture = texture;
            cam.Render();

            // Render the camera's view.
            RenderTexture.active = texture;
            // ReadPixels copies from RenderTexture.active, which is why active is set to the
            // texture first.
            capture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            capture.Apply();

            // Clean up after ourself.
            cam.targetTexture = null;
            // Restores screen rendering and the default read target for later calls.
            RenderTexture.active = null; // added to avoid errors 

            byte[] bytes = capture.EncodeToJPG();
            Destroy(texture);
            Destroy(capture);
            return bytes;
         }

        void ClearScreenshots()
        {
            string path = Path.Combine(DataCacheManager.instance.diskCachePath, "screenshots");
            if (Directory.Exists(path))
            {
                // Recursive delete removes every file and subfolder inside.
                Directory.Delete(path, true);
            }
        }

    }
}
