// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity engine): real HTTP through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public string contentType { get; set; }
        public byte[] data => payload;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        /// <summary>
        /// While the request is running this reports a fixed 0.5, whereas Unity reports the real
        /// fraction of the transfer done; it becomes 1 only once the completion posted by
        /// SendWebRequest has run.
        /// </summary>
        public override float progress => isDone ? 1f : 0.5f;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbDELETE = "DELETE", kHttpVerbHEAD = "HEAD";

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false });
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone { get; private set; }
        /// <summary>
        /// Both progress values jump from 0 to 1 at completion, where Unity reports the fraction
        /// transferred so far.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.data?.Length ?? 0);
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData));
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" });
        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            var upload = string.IsNullOrEmpty(form) ? null : new UploadHandlerRaw(Encoding.UTF8.GetBytes(form)) { contentType = "application/x-www-form-urlencoded" };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }
        public static UnityWebRequest Post(string uri, string postData, string contentType)
            => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData)) { contentType = contentType });

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString((s ?? "").Replace("+", " "));

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                await Run();
                // Unity marks a request done in its player loop, never between two statements of a coroutine's
                // step: done on the main thread, so a coroutine yielding it resumes in a later frame.
                StandIn.Player.Post(() => { isDone = true; op.Complete(); });
            });
            return op;
        }

        async Task Run()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.payload != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.payload);
                    if (uploadHandler.contentType != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                }
                foreach (var h in requestHeaders)
                {
                    if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content ??= new ByteArrayContent(new byte[0]);
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                // A timeout of 0 still ends the request after five minutes here, while in Unity 0
                // means no timeout.
                using var cts = new System.Threading.CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : TimeSpan.FromMinutes(5));
                using var response = await client.SendAsync(message, cts.Token);
                responseCode = (long)response.StatusCode;
                foreach (var h in response.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                foreach (var h in response.Content.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null) { downloadHandler.bytes = body; downloadHandler.isDone = true; }
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
                else result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
            }
        }

        /// <summary>
        /// This does nothing in this stub, unlike Unity, which stops the running transfer; a sent
        /// request still runs to the end and completes.
        /// </summary>
        public void Abort() { }
        /// <summary>
        /// Nothing is released here, and disposeDownloadHandlerOnDispose and
        /// disposeUploadHandlerOnDispose have no effect, whereas Unity disposes the handlers when
        /// those flags are set.
        /// </summary>
        public void Dispose() { }
    }
}
