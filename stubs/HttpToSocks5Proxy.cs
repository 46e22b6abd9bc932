/*
 * Stand-in for the HttpToSocks5Proxy NuGet package, which no registry here serves; written from
 * how HttpClass.RequestResult_sock calls it. It is an IWebProxy that points HttpClient at a small
 * HTTP proxy listener of its own on 127.0.0.1. That listener carries each CONNECT request, and
 * each request with an absolute URI, through the SOCKS5 server given to the constructor
 * (RFC 1928, with the user name and password of RFC 1929). Dispose stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
    public class HttpToSocks5Proxy : IWebProxy, IDisposable
    {
        private readonly string socksHost;
        private readonly int socksPort;
        private readonly string username;
        private readonly string password;
        private readonly TcpListener listener;
        private readonly Uri listenerUri;

        public ICredentials Credentials { get; set; }

        public HttpToSocks5Proxy(string host, int port, string username, string password)
        {
            socksHost = host;
            socksPort = port;
            this.username = username ?? "";
            this.password = password ?? "";
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            listenerUri = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public Uri GetProxy(Uri destination)
        {
            return listenerUri;
        }

        public bool IsBypassed(Uri host)
        {
            return false;
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            {
                NetworkStream clientStream = client.GetStream();
                try
                {
                    string[] lines = ReadHead(clientStream).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    bool isConnect = requestLine[0].ToUpper().Equals("CONNECT");
                    Uri target = new Uri(isConnect ? "http://" + requestLine[1] : requestLine[1]);
                    TcpClient server;
                    try
                    {
                        server = ConnectThroughSocks(target.Host, target.Port);
                    }
                    catch (Exception)
                    {
                        Write(clientStream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    using (server)
                    {
                        NetworkStream serverStream = server.GetStream();
                        if (isConnect)
                        {
                            Write(clientStream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        }
                        else
                        {
                            // Origin form towards the server, one request per connection.
                            StringBuilder head = new StringBuilder();
                            head.Append(requestLine[0] + " " + target.PathAndQuery + " " + requestLine[2] + "\r\n");
                            for (int i = 1; i < lines.Length; i++)
                            {
                                string name = lines[i].Split(':')[0].Trim().ToLower();
                                if (lines[i].Length > 0 && !name.StartsWith("proxy-") && name != "connection")
                                {
                                    head.Append(lines[i] + "\r\n");
                                }
                            }
                            head.Append("Connection: close\r\n\r\n");
                            Write(serverStream, head.ToString());
                        }
                        Task.WaitAny(clientStream.CopyToAsync(serverStream), serverStream.CopyToAsync(clientStream));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private TcpClient ConnectThroughSocks(string host, int port)
        {
            TcpClient socks = new TcpClient(socksHost, socksPort);
            try
            {
                NetworkStream stream = socks.GetStream();
                // Greeting: offer no authentication and user name/password.
                stream.Write(new byte[] { 5, 2, 0, 2 }, 0, 4);
                byte[] choice = ReadExact(stream, 2);
                if (choice[1] == 2)
                {
                    byte[] user = Encoding.UTF8.GetBytes(username);
                    byte[] pwd = Encoding.UTF8.GetBytes(password);
                    MemoryStream auth = new MemoryStream();
                    auth.WriteByte(1);
                    auth.WriteByte((byte)user.Length);
                    auth.Write(user, 0, user.Length);
                    auth.WriteByte((byte)pwd.Length);
                    auth.Write(pwd, 0, pwd.Length);
                    stream.Write(auth.ToArray(), 0, (int)auth.Length);
                    if (ReadExact(stream, 2)[1] != 0)
                    {
                        throw new IOException("SOCKS5 server refused the user name and password");
                    }
                }
                else if (choice[1] != 0)
                {
                    throw new IOException("SOCKS5 server accepts none of the offered methods");
                }
                MemoryStream request = new MemoryStream();
                request.Write(new byte[] { 5, 1, 0 }, 0, 3);
                IPAddress address;
                if (IPAddress.TryParse(host, out address) && address.AddressFamily == AddressFamily.InterNetwork)
                {
                    request.WriteByte(1);
                    request.Write(address.GetAddressBytes(), 0, 4);
                }
                else
                {
                    byte[] name = Encoding.ASCII.GetBytes(host);
                    request.WriteByte(3);
                    request.WriteByte((byte)name.Length);
                    request.Write(name, 0, name.Length);
                }
                request.WriteByte((byte)(port >> 8));
                request.WriteByte((byte)port);
                stream.Write(request.ToArray(), 0, (int)request.Length);
                byte[] reply = ReadExact(stream, 4);
                if (reply[1] != 0)
                {
                    throw new IOException("SOCKS5 server could not connect, reply " + reply[1]);
                }
                int addressLength = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadExact(stream, 1)[0];
                ReadExact(stream, addressLength + 2);
                return socks;
            }
            catch
            {
                socks.Close();
                throw;
            }
        }

        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                head.Append((char)ReadExact(stream, 1)[0]);
            }
            return head.ToString(0, head.Length - 4);
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("connection closed");
                }
                read += n;
            }
            return buffer;
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
