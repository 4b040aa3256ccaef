// Stand-in for Unity's UnityWebRequest (not the engine): http/https over HttpClient, file:// (and plain paths) from disk.
// The transfer runs on a worker; headers, data and completion reach the download handler on the main thread,
// once per frame (PlayerLoop.RunFrame), as the engine does it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        static readonly HttpClient s_Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> s_Active = new List<UnityWebRequest>();

        // Events from the worker, handled on the main thread.
        sealed class Ev { public int kind; public byte[] data; public int length; public long code; public Dictionary<string, string> headers; public ulong contentLength; public Result result; public string error; }
        readonly ConcurrentQueue<Ev> m_Events = new ConcurrentQueue<Ev>();
        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Op;
        bool m_Sent, m_Aborted, m_Disposed;
        ulong m_ContentLength;

        public UnityWebRequest() { method = kHttpVerbGET; }
        public UnityWebRequest(string url) : this() { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                if (downloadHandler != null) return downloadHandler.GetProgress();
                return m_ContentLength > 0 ? (float)downloadedBytes / m_ContentLength : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            m_RequestHeaders[name] = value;
        }
        public string GetResponseHeader(string name) => m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out var v) ? v : null;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData));
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(formData.data));
            foreach (var h in formData.headers) r.SetRequestHeader(h.Key, h.Value);
            r.uploadHandler.contentType = formData.headers["Content-Type"];
            return r;
        }
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData)));
            r.uploadHandler.contentType = contentType;
            r.SetRequestHeader("Content-Type", contentType);
            return r;
        }
        public static UnityWebRequest Post(string uri, string postData) => Post(uri, Uri.EscapeDataString(postData ?? ""), "application/x-www-form-urlencoded");

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent and its request cannot be re-sent");
            m_Sent = true;
            m_Op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            s_Active.Add(this);
            var token = m_Cancel.Token;
            string u = url ?? "";
            byte[] body = uploadHandler?.data;
            string contentType = uploadHandler?.contentType;
            var headers = new Dictionary<string, string>(m_RequestHeaders, StringComparer.OrdinalIgnoreCase);
            string verb = method ?? kHttpVerbGET;
            int chunk = (downloadHandler as DownloadHandlerScript)?.m_Buffer?.Length ?? 65536;
            Task.Run(() => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? RunHttp(u, verb, headers, body, contentType, chunk, token)
                : RunFile(u, headers, chunk, token));
            return m_Op;
        }

        async Task RunHttp(string u, string verb, Dictionary<string, string> headers, byte[] body, string contentType, int chunk, CancellationToken token)
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(verb), u);
                if (body != null)
                {
                    msg.Content = new ByteArrayContent(body);
                    if (!string.IsNullOrEmpty(contentType)) msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && msg.Content != null)
                    { msg.Content.Headers.Remove("Content-Type"); msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                    else if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var resp = await s_Http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token);
                var rh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in resp.Headers) rh[h.Key] = string.Join(", ", h.Value);
                foreach (var h in resp.Content.Headers) rh[h.Key] = string.Join(", ", h.Value);
                int code = (int)resp.StatusCode;
                m_Events.Enqueue(new Ev { kind = 0, code = code, headers = rh, contentLength = (ulong)(resp.Content.Headers.ContentLength ?? 0) });
                using (var s = await resp.Content.ReadAsStreamAsync(token))
                    await Pump(s, chunk, token);
                if (code >= 400) Done(Result.ProtocolError, "HTTP/1.1 " + code + " " + resp.ReasonPhrase);
                else Done(Result.Success, null);
            }
            catch (Exception e) { Fail(e, token); }
        }

        async Task RunFile(string u, Dictionary<string, string> headers, int chunk, CancellationToken token)
        {
            try
            {
                string path = u.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(new Uri(u).LocalPath) : u;
                if (!File.Exists(path)) { Done(Result.ConnectionError, "Cannot connect to destination host"); return; }
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long start = 0; int code = 200;
                if (headers.TryGetValue("Range", out var range) && range.StartsWith("bytes=") && long.TryParse(range.Substring(6).TrimEnd('-'), out start))
                {
                    if (start > fs.Length) { m_Events.Enqueue(new Ev { kind = 0, code = 416, headers = new Dictionary<string, string>() }); Done(Result.ProtocolError, "HTTP/1.1 416 Range Not Satisfiable"); return; }
                    fs.Position = start; code = 206;
                }
                var rh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Content-Length"] = (fs.Length - start).ToString() };
                m_Events.Enqueue(new Ev { kind = 0, code = code, headers = rh, contentLength = (ulong)(fs.Length - start) });
                await Pump(fs, chunk, token);
                Done(Result.Success, null);
            }
            catch (Exception e) { Fail(e, token); }
        }

        async Task Pump(Stream s, int chunk, CancellationToken token)
        {
            while (true)
            {
                var buf = new byte[Math.Max(1024, chunk)];
                int n = await s.ReadAsync(buf, 0, buf.Length, token);
                if (n <= 0) break;
                m_Events.Enqueue(new Ev { kind = 1, data = buf, length = n });
            }
        }

        void Done(Result r, string err) => m_Events.Enqueue(new Ev { kind = 2, result = r, error = err });
        void Fail(Exception e, CancellationToken token)
        {
            if (m_Aborted) Done(Result.ConnectionError, "Request aborted");
            else if (token.IsCancellationRequested) Done(Result.ConnectionError, "Request timeout");
            else Done(Result.ConnectionError, e is HttpRequestException ? "Cannot connect to destination host" : e.Message);
        }

        // Main thread: hands what arrived to the download handler.
        internal static void PumpAll()
        {
            foreach (var r in s_Active.ToArray()) r.Drain();
        }

        void Drain()
        {
            while (!isDone && m_Events.TryDequeue(out var ev))
            {
                switch (ev.kind)
                {
                    case 0:
                        responseCode = ev.code;
                        m_ResponseHeaders = ev.headers;
                        m_ContentLength = ev.contentLength;
                        if (ev.contentLength > 0) downloadHandler?.OnContentLength(ev.contentLength);
                        break;
                    case 1:
                        downloadedBytes += (ulong)ev.length;
                        if (downloadHandler != null && !downloadHandler.OnData(ev.data, ev.length))
                        {
                            m_Aborted = true; m_Cancel.Cancel();
                            Finish(Result.DataProcessingError, "Data Processing Error, see Download Handler error");
                        }
                        break;
                    case 2:
                        if (ev.result == Result.Success || ev.result == Result.ProtocolError) downloadHandler?.OnComplete();
                        Finish(ev.result, ev.error);
                        break;
                }
            }
        }

        void Finish(Result r, string err)
        {
            if (isDone) return;
            result = r; error = err;
            isDone = true;
            s_Active.Remove(this);
            m_Op?.SetDone();
        }

        public void Abort()
        {
            if (!m_Sent || isDone) return;
            m_Aborted = true;
            m_Cancel?.Cancel();
            Finish(Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            if (m_Sent && !isDone) Abort();
            // Both handlers are disposed every time. Unity disposes them only while
            // disposeDownloadHandlerOnDispose and disposeUploadHandlerOnDispose are true, which is
            // their default.
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }


        internal static void Reset() { foreach (var r in s_Active.ToArray()) r.Abort(); s_Active.Clear(); }
    }
}
