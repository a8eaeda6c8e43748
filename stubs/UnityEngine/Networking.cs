// Stand-in for Unity's UnityEngine.Networking web requests: real HTTP through System.Net.Http, finishing in the background while frames poll isDone.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal abstract void Begin();
        internal abstract void Receive(byte[] buffer, int count);
        internal virtual void End(bool ok) { }
        public virtual byte[] data => null;
        public virtual string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        internal override void Begin() => buffer.SetLength(0);
        internal override void Receive(byte[] b, int n) => buffer.Write(b, 0, n);
        public override byte[] data => buffer.ToArray();
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override void Begin() { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); file = File.Create(path); }
        internal override void Receive(byte[] b, int n) => file.Write(b, 0, n);
        internal override void End(bool ok)
        {
            file?.Dispose(); file = null;
            if (!ok && removeFileOnAbort) try { File.Delete(path); } catch (IOException) { }
        }
        public override void Dispose() => file?.Dispose();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        public override bool isDone => request.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly HttpRequestMessage message;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        long expected = -1, received;
        volatile bool done;
        volatile Result outcome = Result.InProgress;

        public UnityWebRequest(string url, string method) { message = new HttpRequestMessage(new HttpMethod(method), url); }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone => done;
        public Result result => outcome;
        public string error { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        public float downloadProgress
        {
            get { long e = Interlocked.Read(ref expected); return done ? 1f : e > 0 ? Interlocked.Read(ref received) / (float)e : 0f; }
        }

        /// <summary>
        /// Unity throws for header names and values it refuses, while this stub never throws; a
        /// header that HttpRequestHeaders rejects, such as Content-Type, is dropped silently
        /// because the false result is ignored.
        /// </summary>
        public void SetRequestHeader(string name, string value) => message.Headers.TryAddWithoutValidation(name, value);

        /// <summary>
        /// Unity throws InvalidOperationException when a request is sent a second time; this stub
        /// has no such check and starts another background run.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { request = this };
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Run);
            return op;
        }

        async Task Run()
        {
            bool ok = false;
            try
            {
                downloadHandler?.Begin();
                using var resp = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                Interlocked.Exchange(ref expected, resp.Content.Headers.ContentLength ?? -1);
                using var body = await resp.Content.ReadAsStreamAsync(cancel.Token);
                var buf = new byte[81920];
                for (int n; (n = await body.ReadAsync(buf, cancel.Token)) > 0;)
                {
                    downloadHandler?.Receive(buf, n);
                    Interlocked.Add(ref received, n);
                }
                ok = resp.IsSuccessStatusCode;
                if (!ok) { error = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase; outcome = Result.ProtocolError; }
            }
            catch (OperationCanceledException) { error = cancel.IsCancellationRequested && timeout > 0 ? "Request timeout" : "Request aborted"; outcome = Result.ConnectionError; }
            catch (HttpRequestException e) { error = e.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host"; outcome = Result.ConnectionError; }
            catch (Exception e) { error = e.Message; outcome = Result.DataProcessingError; }
            try { downloadHandler?.End(ok); } catch (Exception e) { if (ok) { ok = false; error = e.Message; outcome = Result.DataProcessingError; } }
            if (ok) outcome = Result.Success;
            done = true;
        }

        public void Dispose()
        {
            if (!done) cancel.Cancel();
            downloadHandler?.Dispose();
            message.Dispose();
        }
    }
}
