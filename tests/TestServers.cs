/*
 * Provides the two local servers the tests talk to. TestServer answers each HTTP request on a
 * background thread by path and keeps only the last request's URL, headers and body.
 * RecordingProxy queues every request head it receives and forwards nothing. Both pick free
 * loopback ports, and parallel test runs are switched off because Global's settings are shared by
 * all tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Global is process-wide state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that keeps the last request it saw. /cookie sets a cookie,
    /// /bytes answers 256 bytes, /missing answers 404, /redirect answers 302 to /, anything else "ok".
    /// </summary>
    public class TestServer : IDisposable
    {
        /// <summary>
        /// Each byte value from 0 to 255, once and in order.
        /// </summary>
        public static readonly byte[] Bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The field initializer runs before the constructor, so Url is set when its prefix is
        /// added.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        /// <summary>
        /// These are written by the server thread and read by the test once its response has
        /// arrived. Each request overwrites them.
        /// </summary>
        public string RawUrl, Body;
        public NameValueCollection Headers;

        public TestServer()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS choose a free port, which is released again before it is
            // returned.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, which ends this thread.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                RawUrl = context.Request.RawUrl;
                Headers = context.Request.Headers;
                // The request is recorded before the answer is written, so the fields are set by
                // the time the client sees the response.
                Body = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes("ok");
                string path = context.Request.Url.AbsolutePath;
                if (path == "/cookie")
                {
                    context.Response.Headers.Add("Set-Cookie", "sid=abc; Expires=Wed, 21 Oct 2037 07:28:00 GMT; Domain=127.0.0.1; Path=/");
                }
                else if (path == "/bytes")
                {
                    answer = Bytes;
                }
                else if (path == "/missing")
                {
                    context.Response.StatusCode = 404;
                    answer = Encoding.UTF8.GetBytes("not here");
                }
                else if (path == "/redirect")
                {
                    // Redirect sets status 302 and the Location header. The "ok" body is still
                    // written below it.
                    context.Response.Redirect(Url);
                }
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// A proxy on 127.0.0.1 that keeps the head of each request it is sent. It asks for Basic
    /// credentials (407) and refuses (502) once it has them; it forwards nothing.
    /// </summary>
    public class RecordingProxy : IWebProxy, IDisposable
    {
        /// <summary>
        /// Port 0: the OS picks the port, read back into Port in the constructor.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly ConcurrentQueue<string> Heads = new ConcurrentQueue<string>();
        public readonly int Port;

        public ICredentials Credentials { get; set; }

        public RecordingProxy()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Every destination is sent to this listener, and no host bypasses it.
        /// </summary>
        public Uri GetProxy(Uri destination) => new Uri("http://127.0.0.1:" + Port + "/");

        public bool IsBypassed(Uri host) => false;

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                using (client)
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    StringBuilder head = new StringBuilder();
                    // Only the head is read, up to the first empty line. Any body is left unread.
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    {
                        head.AppendLine(line);
                    }
                    Heads.Enqueue(head.ToString());
                    // A head without Proxy-Authorization gets a Basic challenge, and one with it
                    // gets 502. A client that answers the challenge therefore leaves two recorded
                    // heads, and its request then fails.
                    string answer = head.ToString().Contains("Proxy-Authorization")
                        ? "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                        : "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"t\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                    byte[] bytes = Encoding.ASCII.GetBytes(answer);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
