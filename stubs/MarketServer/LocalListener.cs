// Stand-in plumbing for the local server stand-ins: one HTTP listener on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns
{
    /// <summary>What a stand-in answers to one request.</summary>
    internal struct Reply
    {
        public int Status;
        public string ContentType;
        public byte[] Body;
    }

    /// <summary>
    /// Listens on http://127.0.0.1:port/ and hands every request to one handler. Nothing else on
    /// the machine or the network can reach it.
    /// </summary>
    internal sealed class LocalListener
    {
        private readonly Func<string, string, byte[], Reply> handle;
        private HttpListener listener;

        /// <summary>The handler gets the method, the path and the body, and says what to answer.</summary>
        public LocalListener(Func<string, string, byte[], Reply> handle)
        {
            this.handle = handle;
        }

        public int Port { get; private set; }

        /// <summary>Starts listening; port 0 takes a free one. Returns the port in use.</summary>
        public int Start(int port)
        {
            if (port == 0) port = FreePort();
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Port = port;
            HttpListener running = listener;
            Task.Run(() => Loop(running));
            return port;
        }

        public void Stop()
        {
            if (listener == null) return;
            try { listener.Close(); } catch (ObjectDisposedException) { }
            listener = null;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Loop(HttpListener running)
        {
            while (running.IsListening)
            {
                HttpListenerContext context;
                try { context = await running.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                Reply reply;
                try { reply = handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Stand-in failed on " + context.Request.Url.AbsolutePath + ": " + e);
                    reply = new Reply { Status = 500, ContentType = "text/plain", Body = new byte[0] };
                }
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                byte[] bytes = reply.Body ?? new byte[0];
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // The game went away mid-answer; nothing to tell it.
            }
        }

        /// <summary>Keeps a stand-in program running until Ctrl+C, then runs stop.</summary>
        public static void RunUntilCtrlC(Action stop)
        {
            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            stopped.Wait();
            stop();
        }
    }
}
