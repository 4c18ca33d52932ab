// Stand-in for Vuplex.WebView.CanvasWebViewPrefab (Vuplex 3D WebView): a component whose web view is the plain stand-in web view, ready at once.
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView
{
    public class CanvasWebViewPrefab : MonoBehaviour
    {
        public IWebView WebView { get; private set; }

        public Task WaitUntilInitialized()
        {
            if (WebView == null)
                WebView = Web.CreateWebView();
            return Task.CompletedTask;
        }
    }
}
