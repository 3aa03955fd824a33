// Stand-in for UnityWebRequest: real HTTP through HttpClient. SendWebRequest starts the request and
// gives an operation that a coroutine yields on; the result is read on the frame loop once done.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? string.Empty : Encoding.UTF8.GetString(data); } }
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    /// <summary>An HTTP request: method, headers, body and timeout in; code, text and result out.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private Task task;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; method = kHttpVerbGET; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() }; }

        public static string EscapeURL(string s) { return Uri.EscapeDataString(s ?? string.Empty); }

        public void SetRequestHeader(string name, string value) { headers[name] = value; }
        public string GetRequestHeader(string name) { return headers.TryGetValue(name, out string v) ? v : null; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            task = Send(op);
            return op;
        }

        private async Task Send(UnityWebRequestAsyncOperation op)
        {
            try
            {
                using (var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url))
                using (var cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan))
                {
                    if (uploadHandler?.data != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data);
                        string type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType;
                        if (!string.IsNullOrEmpty(type)) message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                    }
                    foreach (KeyValuePair<string, string> h in headers)
                    {
                        if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                        message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using (HttpResponseMessage response = await client.SendAsync(message, cancel.Token).ConfigureAwait(false))
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                        responseCode = (long)response.StatusCode;
                        if (downloadHandler != null) { downloadHandler.data = body; downloadHandler.isDone = true; }
                        bool ok = responseCode < 400;
                        error = ok ? null : "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        result = ok ? Result.Success : Result.ProtocolError;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                error = "Request timeout";
                result = Result.ConnectionError;
            }
            catch (Exception e)
            {
                error = e.InnerException?.Message ?? e.Message;
                result = Result.ConnectionError;
            }
            isDone = true;
            op.Complete();
        }

        /// <summary>
        /// In this stub, Abort does nothing, so a sent request keeps running and still sets its
        /// result. In Unity, Abort stops the request as soon as it can.
        /// </summary>
        public void Abort() { }
        /// <summary>
        /// Dispose frees nothing here and leaves both handlers alone. Unity's Dispose releases the
        /// request and, by default, disposes its upload and download handlers too.
        /// </summary>
        public void Dispose() { }
    }
}
