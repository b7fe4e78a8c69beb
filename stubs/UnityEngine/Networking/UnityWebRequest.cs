// Stand-in for the Unity engine: UnityWebRequest over HttpClient. The request runs on a worker
// task; its outcome becomes visible on the main thread when the operation is seen to be done.
// UNITY_HOST_REDIRECT ("host=http://127.0.0.1:PORT,...") sends a named host to this machine.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>One HTTP request: set it up, SendWebRequest, yield on the operation, read the result.</summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        /// <summary>Environment variable: comma-separated host=http://127.0.0.1:PORT pairs.</summary>
        internal const string HostRedirectVariable = "UNITY_HOST_REDIRECT";

        /// <summary>How a request ended.</summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private static readonly HttpClient viaProxy = new HttpClient(new SocketsHttpHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly HttpClient direct = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string url;
        private readonly string method;
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private CancellationTokenSource cancel;
        private UnityWebRequestAsyncOperation operation;

        // Written by the worker, published by Poll on the main thread.
        private volatile Outcome finished;
        private volatile bool aborted;
        private long bytesReceived;
        private long bytesExpected = -1;

        private sealed class Outcome
        {
            public Result Result;
            public string Error;
            public long Code;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        /// <summary>A GET whose body is kept in a DownloadHandlerBuffer.</summary>
        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        /// <summary>InProgress until the operation has been seen done.</summary>
        public Result result { get; private set; } = Result.InProgress;

        /// <summary>What went wrong, or null.</summary>
        public string error { get; private set; }

        /// <summary>The HTTP status code, or 0 when no answer came.</summary>
        public long responseCode { get; private set; }

        /// <summary>Part of the body received, from 0 to 1; 0 while the size is unknown.</summary>
        public float downloadProgress
        {
            get
            {
                if (result != Result.InProgress) return 1f;
                long expected = Interlocked.Read(ref bytesExpected);
                return expected > 0 ? Math.Min(1f, (float)Interlocked.Read(ref bytesReceived) / expected) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>Starts the request on a worker task. It can be sent once.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            HttpRequestMessage message;
            try
            {
                message = Build();
            }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is FormatException || e is InvalidOperationException)
            {
                finished = new Outcome { Result = Result.ConnectionError, Error = "Cannot resolve destination host" };
                return operation;
            }
            CancellationToken token = cancel.Token;
            Task.Run(() => Run(message, token));
            return operation;
        }

        /// <summary>Main thread: true once the worker is done; the outcome is published here.</summary>
        internal bool Poll()
        {
            Outcome outcome = finished;
            if (outcome == null) return false;
            if (result == Result.InProgress)
            {
                result = outcome.Result;
                error = outcome.Error;
                responseCode = outcome.Code;
            }
            return true;
        }

        private HttpRequestMessage Build()
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), Redirected(new Uri(url)));
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.payload);
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
            }
            foreach (KeyValuePair<string, string> h in headers)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content == null) message.Content = new ByteArrayContent(new byte[0]);
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value);
                }
                else if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value) && message.Content != null)
                {
                    message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            return message;
        }

        /// <summary>The address with a host named in UNITY_HOST_REDIRECT replaced by its target; path and query kept.</summary>
        private static Uri Redirected(Uri uri)
        {
            string setting = Environment.GetEnvironmentVariable(HostRedirectVariable);
            if (string.IsNullOrEmpty(setting)) return uri;
            foreach (string pair in setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                if (!string.Equals(pair.Substring(0, eq).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                Uri target = new Uri(pair.Substring(eq + 1).Trim());
                UriBuilder b = new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port };
                return b.Uri;
            }
            return uri;
        }

        /// <summary>Worker: sends, streams the body into the download handler, and records the outcome.</summary>
        private async Task Run(HttpRequestMessage message, CancellationToken token)
        {
            Outcome outcome = new Outcome();
            bool opened = false;
            try
            {
                HttpClient client = message.RequestUri.IsLoopback ? direct : viaProxy;
                using (message)
                using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    outcome.Code = (long)response.StatusCode;
                    Interlocked.Exchange(ref bytesExpected, response.Content.Headers.ContentLength ?? -1);
                    if (downloadHandler != null)
                    {
                        downloadHandler.Open();
                        opened = true;
                    }
                    using (System.IO.Stream body = await response.Content.ReadAsStreamAsync(token))
                    {
                        byte[] buffer = new byte[81920];
                        int n;
                        while ((n = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            if (downloadHandler != null) downloadHandler.Receive(buffer, n);
                            Interlocked.Add(ref bytesReceived, n);
                        }
                    }
                    if (response.IsSuccessStatusCode || (int)response.StatusCode < 400)
                    {
                        outcome.Result = Result.Success;
                    }
                    else
                    {
                        outcome.Result = Result.ProtocolError;
                        outcome.Error = "HTTP/1.1 " + outcome.Code + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                outcome.Result = Result.ConnectionError;
                outcome.Error = aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                outcome.Result = Result.ConnectionError;
                outcome.Error = e.InnerException is System.Net.Sockets.SocketException s && s.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                outcome.Result = opened ? Result.DataProcessingError : Result.ConnectionError;
                outcome.Error = e.Message;
            }
            if (opened)
            {
                try
                {
                    downloadHandler.Close(outcome.Result == Result.Success);
                }
                catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
                {
                    outcome.Result = Result.DataProcessingError;
                    outcome.Error = e.Message;
                }
            }
            finished = outcome;
        }

        /// <summary>Aborts a request still running; its handlers are let go.</summary>
        public void Dispose()
        {
            if (cancel != null && finished == null)
            {
                aborted = true;
                cancel.Cancel();
            }
        }
    }

    /// <summary>The operation a coroutine yields on; done once the request's outcome is published.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }

        /// <summary>True once the request has finished; its outcome is published to the request here.</summary>
        public override bool isDone => webRequest.Poll();
    }
}
