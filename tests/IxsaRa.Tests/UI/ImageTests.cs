/*
 * Checks that networked image widgets load their picture either over HTTP from a local
 * HttpListener or from Resources, and report each load through their events. The constructor
 * reserves a free loopback port, starts the listener and runs a background loop that answers each
 * request. Dispose closes the listener after the base teardown. Poster<T> assembles a widget
 * inactive under a canvas with its picture child, and Until steps frames while a download
 * completes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using IxsaRa.UI;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.UI
{
    /// <summary>
    /// Networked images (009) loading their picture: addresses over HTTP through ImageDownloader (from a picture host on
    /// loopback), other paths through Resources. UIImage and UIMaskedImage download any path containing "https"; the loopback
    /// host speaks plain http, so the test's folder carries that word.
    /// </summary>
    [Collection("Engine")]
    public class ImageTests : UiScene
    {
        /// <summary>
        /// Base64 PNG body served for poster.png; the asserts expect a texture 40 pixels wide and
        /// 20 high.
        /// </summary>
        const string Png40x20 = "iVBORw0KGgoAAAANSUhEUgAAACgAAAAUCAYAAAD/Rn+7AAAALElEQVR42u3OMQ0AAAgDMJTMvxRcgQ1CevRvdTKXlaCgoKCgoKCgoKDg5+AC0ZpJuyiDAMgAAAAASUVORK5CYII=";
        readonly HttpListener host = new HttpListener();
        readonly string baseUrl;

        /// <summary>Serves poster.png and a broken.png; anything else is 404.</summary>
        public ImageTests()
        {
            // Port 0 lets the operating system pick a free port. The probe is stopped so
            // HttpListener can take that port through its prefix, which must end with a slash.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            host.Prefixes.Add(baseUrl);
            host.Start();
            Task.Run(async () =>
            {
                while (host.IsListening)
                {
                    var ctx = await host.GetContextAsync();
                    // poster.png gets the image bytes and broken.png a text body that is not an
                    // image. Any other path gets a null body, answered as 404 with nothing
                    // written.
                    byte[] body = ctx.Request.Url.AbsolutePath.EndsWith("poster.png") ? Convert.FromBase64String(Png40x20)
                        : ctx.Request.Url.AbsolutePath.EndsWith("broken.png") ? Encoding.UTF8.GetBytes("not an image") : null;
                    ctx.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
            });
        }

        public override void Dispose()
        {
            base.Dispose();
            host.Close();
        }

        string Url(string file) => baseUrl + "https/" + file;

        /// <summary>A poster as a scene holds it: a canvas with the UIImage and its picture child carrying the downloader.</summary>
        static T Poster<T>(out Image picture, Action<GameObject> configure = null) where T : NetworkObject
        {
            var canvas = Node("Canvas");
            canvas.AddComponent<Canvas>();
            var go = Node("Poster", canvas.transform);
            ((RectTransform)go.transform).sizeDelta = new Vector2(500, 300);
            // Kept inactive so that Offline and the image fields are set before the widget's Awake
            // runs. configure adds any components the widget needs beside it, such as Image and
            // Button for UIImageButton.
            go.SetActive(false);
            var child = Node("Picture", go.transform);
            picture = child.AddComponent<Image>();
            child.AddComponent<ImageDownloader>();
            child.AddComponent<AspectRatioFitter>();
            configure?.Invoke(go);
            var widget = go.AddComponent<T>();
            Offline(widget);
            // The button starts from the Resources path Icons/poi, asserted as the sprite name poi
            // before any SetImage.
            if (widget is UIImageButton b) { b.initalImagePath = "Icons/poi"; b.image = picture; }
            if (widget is UIMaskedImage m) m.image = picture;
            go.SetActive(true);
            return widget;
        }

        /// <summary>
        /// Steps 0.02 s frames, up to 300 of them, until the condition holds.
        /// </summary>
        static bool Until(Func<bool> condition) => Player.StepUntil(condition, 0.02f, 300, 5);

        [Fact]
        public void UIImageDownloadsAnAddressAndSizesThePictureToIt()
        {
            var poster = Poster<UIImage>(out var picture);
            int loaded = 0;
            poster.imageLoaded.AddListener(() => loaded++);

            poster.SetImage(Url("poster.png"));
            // The download finishes on later frames, so the test waits for the sprite instead of
            // reading it at once.
            Assert.True(Until(() => picture.sprite != null));
            Assert.Equal(40, picture.sprite.texture.width);
            Assert.Equal(225f, ((RectTransform)picture.transform).sizeDelta.y, 3);
            // The fitter's ratio is the texture's width over its height: 40 / 20 = 2.
            Assert.True(Until(() => picture.GetComponent<AspectRatioFitter>().aspectRatio == 2f));
            Assert.Equal(1, loaded);
            Assert.Equal(Url("poster.png"), poster.GetImageAssetPath());
        }

        [Fact]
        public void OtherPathsLoadFromResourcesAndAnEmptyPathHidesThePicture()
        {
            var poster = Poster<UIImage>(out var picture);
            // A path without https loads from Resources within the call, so the sprite is checked
            // at once.
            poster.SetImage("Icons/poi");
            Assert.Equal("poi", picture.sprite.name);
            var paths = new System.Collections.Generic.List<string>();
            poster.imagePathChanged.AddListener(paths.Add);
            int loaded = 0;
            poster.imageLoaded.AddListener(() => loaded++);

            // An empty path clears the sprite and deactivates the picture, and it still raises
            // imageLoaded once.
            poster.SetImage("");
            Assert.Null(picture.sprite);
            Assert.False(picture.gameObject.activeSelf);
            Assert.Equal(1, loaded);
            poster.SetImage("Icons/info");
            Assert.Equal("info", picture.sprite.name);
            Assert.True(picture.gameObject.activeSelf);
            // imagePathChanged reports every path passed after the listener was added, including
            // the empty one.
            Assert.Equal(new[] { "", "Icons/info" }, paths);
        }

        [Fact]
        public void ImageButtonAndMaskedImageDownloadTooAndAFailedDownloadKeepsThePicture()
        {
            var button = Poster<UIImageButton>(out var buttonPicture, go => { go.AddComponent<Image>(); go.AddComponent<Button>(); });
            Assert.Equal("poi", buttonPicture.sprite.name);
            var masked = Poster<UIMaskedImage>(out var maskedPicture);

            button.SetImage(Url("poster.png"));
            masked.SetImage(Url("poster.png"));
            // SetDimensions sizes the picture itself, checked as its sizeDelta of 80 by 40.
            masked.SetDimensions(new Vector2(80, 40));
            Assert.True(Until(() => buttonPicture.sprite.texture != null && maskedPicture.sprite != null));
            Assert.Equal(20, maskedPicture.sprite.texture.height);
            Assert.Equal(new Vector2(80, 40), maskedPicture.rectTransform.sizeDelta);

            var before = maskedPicture.sprite;
            // Neither a body that is not an image nor a 404 replaces the sprite; after 30 frames
            // the earlier sprite object is still shown.
            masked.SetImage(Url("broken.png"));
            masked.SetImage(Url("missing.png"));
            Frames(30);
            Assert.Same(before, maskedPicture.sprite);
        }
    }
}
