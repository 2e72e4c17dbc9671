// Stand-in for Unity's engine: UnityWebRequest sending real HTTP through HttpClient, finished on a later frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public byte[] data => payload;
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { payload = data; } }
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> inFlight = new List<UnityWebRequest>();
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        Task<(long code, byte[] body, string error)> task;
        UnityWebRequestAsyncOperation op;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest() : this(null, "GET") { }
        public UnityWebRequest(string url) : this(url, "GET") { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(formData.data) { contentType = "application/x-www-form-urlencoded" });
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>
        /// Calling this again on the same request starts a second send and adds the request to
        /// inFlight a second time. Unity throws an InvalidOperationException when a request is sent
        /// more than once.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            var msg = new HttpRequestMessage(new HttpMethod(method), url);
            string contentType = null;
            foreach (var h in headers)
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
                else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            if (uploadHandler?.payload != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.payload);
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? uploadHandler.contentType ?? "application/octet-stream");
            }
            int seconds = timeout;
            task = Task.Run(async () =>
            {
                using (var cts = seconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(seconds)) : new CancellationTokenSource())
                {
                    try
                    {
                        using (var resp = await client.SendAsync(msg, cts.Token))
                        {
                            var body = await resp.Content.ReadAsByteArrayAsync();
                            return ((long)resp.StatusCode, body, (string)null);
                        }
                    }
                    catch (OperationCanceledException) { return (0L, (byte[])null, "Request timeout"); }
                    catch (Exception e) { return (0L, (byte[])null, "Cannot connect to destination host" + (e.InnerException != null ? ": " + e.InnerException.Message : "")); }
                }
            });
            inFlight.Add(this);
            return op;
        }

        internal static void AwaitSome()
        {
            if (inFlight.Count == 0) return;
            Task.WaitAny(inFlight.Select(r => (Task)r.task).ToArray(), 5);
            foreach (var r in inFlight.Where(r => r.task.IsCompleted).ToList())
            {
                inFlight.Remove(r);
                var (code, body, err) = r.task.Result;
                r.responseCode = code; r.isDone = true;
                if (r.downloadHandler != null) r.downloadHandler.bytes = body;
                if (err != null) { r.result = Result.ConnectionError; r.error = err; }
                else if (code >= 400) { r.result = Result.ProtocolError; r.error = "HTTP/1.1 " + code + " " + ((System.Net.HttpStatusCode)code); }
                else r.result = Result.Success;
                r.op.Complete();
            }
        }

        /// <summary>
        /// Dispose does nothing here. Unity's Dispose frees the request's native resources and, by
        /// default, also disposes its upload and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}
