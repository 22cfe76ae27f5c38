using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Torrenex;
using Xunit;

// Runloop is static: the tests that pump it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 for the tests: serves bytes by path, honours "Range: bytes=N-"
    /// with 206 and Content-Range (416 past the end) unless told to ignore it, and can cut a reply
    /// short.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly int Port = FreePort();
        /// <summary>When set, the next reply stops after this many bytes and the connection drops.</summary>
        public int CutAfter = -1;
        public bool IgnoreRange;
        public string LastMethod, LastBody, LastRange;

        public LocalServer()
        {
            m_listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            m_listener.Start();
            Task.Run(Serve);
        }

        public string Url(string path) => "http://127.0.0.1:" + Port + path;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the frame loop: pumps Runloop until done, failing after ten seconds.</summary>
        public static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 10, "no callback came");
                Runloop.Update();
                Thread.Sleep(5);
            }
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await m_listener.GetContextAsync(); }
                catch (Exception) { return; }
                Reply(context.Request, context.Response);
            }
        }

        private void Reply(HttpListenerRequest request, HttpListenerResponse response)
        {
            LastMethod = request.HttpMethod;
            LastBody = new StreamReader(request.InputStream).ReadToEnd();
            LastRange = request.Headers["Range"];
            if (!Files.TryGetValue(request.Url.AbsolutePath, out byte[] data))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            int start = 0;
            if (!IgnoreRange && LastRange != null && LastRange.StartsWith("bytes="))
            {
                start = int.Parse(LastRange.Substring(6).TrimEnd('-'));
                if (start >= data.Length)
                {
                    response.StatusCode = 416;
                    response.Close();
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + start + "-" + (data.Length - 1) + "/" + data.Length);
            }
            response.ContentLength64 = data.Length - start;
            int count = CutAfter >= 0 ? Math.Min(CutAfter, data.Length - start) : data.Length - start;
            response.OutputStream.Write(data, start, count);
            if (CutAfter >= 0)
            {
                CutAfter = -1;
                response.Abort();
            }
            else
            {
                response.Close();
            }
        }

        public void Dispose() => m_listener.Close();
    }
}
