// A stand-in for the Unity engine's web requests: real HTTP through HttpClient, with the same
// MUSIC_SERVER mapping as the project's Http class; audio downloads are decoded from MP3 with NLayer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        private Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private volatile bool done;
        private long length = -1, got;

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => done;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref got);
        public float downloadProgress => done ? 1f : length > 0 ? (float)Interlocked.Read(ref got) / length : 0f;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }
        /// <summary>
        /// The uploadHandler argument is ignored in this stub, so no request body is ever sent;
        /// Unity sends the data held by the upload handler.
        /// </summary>
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
        }

        // The same mapping as the project's Http.Map: scheme://host/path -> MUSIC_SERVER/host/path.
        internal static string Map(string url)
        {
            string server = Environment.GetEnvironmentVariable("MUSIC_SERVER");
            if (string.IsNullOrEmpty(server) || url == null) return url;
            int s = url.IndexOf("://", StringComparison.Ordinal);
            return s < 0 ? url : server.TrimEnd('/') + "/" + url.Substring(s + 3);
        }

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.InProgress;
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Fetch);
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        private async Task Fetch()
        {
            var body = new MemoryStream();
            try
            {
                using (var req = new HttpRequestMessage(new HttpMethod(method), Map(url)))
                {
                    foreach (var h in requestHeaders) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        responseCode = (long)resp.StatusCode;
                        var heads = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in resp.Headers) heads[h.Key] = string.Join(", ", h.Value);
                        foreach (var h in resp.Content.Headers) heads[h.Key] = string.Join(", ", h.Value);
                        responseHeaders = heads;
                        length = resp.Content.Headers.ContentLength ?? -1;
                        using (var s = await resp.Content.ReadAsStreamAsync(cancel.Token))
                        {
                            var buf = new byte[65536];
                            int n;
                            while ((n = await s.ReadAsync(buf, 0, buf.Length, cancel.Token)) > 0)
                            {
                                body.Write(buf, 0, n);
                                Interlocked.Add(ref got, n);
                            }
                        }
                        if (!resp.IsSuccessStatusCode)
                        {
                            result = Result.ProtocolError;
                            error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                        }
                        else result = Result.Success;
                    }
                }
                downloadHandler?.Receive(body.ToArray());
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = cancel.IsCancellationRequested && !aborted ? "Request timeout" : "Request aborted";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.InnerException?.Message ?? e.Message;
            }
            done = true;
        }

        private volatile bool aborted;
        public void Abort()
        {
            aborted = true;
            cancel.Cancel();
        }

        public void Dispose() => cancel.Dispose();
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }

        // Runs on the download thread, once the whole body is in.
        internal virtual void Receive(byte[] body) => data = body;
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType type;
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string url, AudioType type) { this.type = type; }

        internal override void Receive(byte[] body)
        {
            base.Receive(body);
            // Only AudioType.MPEG is decoded here, so for any other type audioClip stays null;
            // Unity also decodes other formats such as WAV and OGG. The streamAudio and compressed
            // settings are never read in this stub, while Unity uses them to choose how the clip
            // is loaded.
            if (type == AudioType.MPEG) audioClip = AudioClip.Decode(body);
        }

        public static AudioClip GetContent(UnityWebRequest req) => (req.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string url, AudioType type)
            => new UnityWebRequest(url, "GET", new DownloadHandlerAudioClip(url, type), null);
    }
}
