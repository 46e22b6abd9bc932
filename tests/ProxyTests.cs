/*
 * Runs RequestResult_sock through a real microsocks SOCKS5 server, started per test on a free port
 * and requiring user bot, password secret. It also checks how Steam URLs are routed, using a
 * RecordingProxy that only records request heads. Global settings changed by a test are reset in
 * its finally block, because Global is process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Common.Tests
{
    public class ProxyTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        private readonly RecordingProxy recorder = new RecordingProxy();
        private readonly HttpClass http = new HttpClass();
        private readonly int socksPort = TestServer.FreePort();
        private readonly Process socks;

        public ProxyTests()
        {
            // microsocks must be installed and on the PATH.
            socks = Process.Start(new ProcessStartInfo("microsocks", "-i 127.0.0.1 -p " + socksPort + " -u bot -P secret") { UseShellExecute = false });
            // Waits up to 10 seconds for microsocks to accept a TCP connection. Each probe
            // connection is closed at once.
            SpinWait.SpinUntil(() =>
            {
                try { new System.Net.Sockets.TcpClient("127.0.0.1", socksPort).Close(); return true; } catch (Exception) { return false; }
            }, 10000);
        }

        public void Dispose()
        {
            socks.Kill();
            server.Dispose();
            recorder.Dispose();
        }

        private ProxyEntity Socks(string password)
        {
            // The lower-case "socks" relies on the proxy type being matched in any case.
            return new ProxyEntity { proxy_ip = "127.0.0.1", proxy_port = socksPort, proxy_name = "bot", proxy_pwd = password, proxy_type = "socks" };
        }

        [Fact]
        public void SocksProxyCarriesRequestsAndCookies()
        {
            WebResult result = http.RequestResult_sock(server.Url + "cookie", "GET", "", Socks("secret"));
            Assert.Equal(200, result.status);
            Assert.Equal("ok", result.content);
            // On the proxy path, result.header carries the Set-Cookie text. The cookie must also
            // reach the shared container, which is what later puts sid=abc on the POST.
            Assert.Contains("sid=abc", result.header);
            Assert.Equal("abc", http.getCookieContainer().GetCookies(new Uri(server.Url))["sid"].Value);

            WebResult bytes = http.RequestResult_sock(server.Url + "bytes", "GET", "", Socks("secret"), null, HttpResType.Stream);
            Assert.Equal(TestServer.Bytes, bytes.stream);

            http.RequestResult_sock(server.Url, "POST", "{\"a\":\"1+2%25\"}", Socks("secret"), new Dictionary<string, string> { { HttpClass.CONTENT_TYPE, "application/json" } });
            // A JSON body containing '+' and "%25" must arrive byte for byte, not form-decoded.
            Assert.Equal("{\"a\":\"1+2%25\"}", server.Body);
            Assert.Contains("sid=abc", server.Headers["Cookie"]);

            WebResult redirected = http.RequestResult_sock(server.Url + "redirect", "GET", "", Socks("secret"));
            Assert.Equal(200, redirected.status);
            Assert.Equal("ok", redirected.content);
        }

        [Fact]
        public void FormValueWithEqualsSignsArrivesWholeThroughTheProxy()
        {
            Dictionary<string, string> form = new Dictionary<string, string> { { HttpClass.CONTENT_TYPE, "application/x-www-form-urlencoded; charset=UTF-8" } };
            Assert.Equal(200, http.RequestResult_sock(server.Url, "POST", "a=x%3D%3D&b=2", Socks("secret"), form).status);
            // Encoded equals signs inside a form value must stay whole, so the value is not split
            // or decoded on '='.
            Assert.Equal("a=x%3D%3D&b=2", server.Body);
        }

        [Fact]
        public void WrongSocksPasswordFailsTheRequest()
        {
            WebResult result = http.RequestResult_sock(server.Url, "GET", "", Socks("wrong"));
            Assert.NotEqual(200, result.status);
            // The server is fresh for this test, so a null RawUrl shows that no request got past
            // the refused SOCKS login.
            Assert.Null(server.RawUrl);
        }

        [Fact]
        public void SteamUrlsGoThroughTheConfiguredHttpProxy()
        {
            Global.sock_proxy_ip = "127.0.0.1";
            Global.sock_proxy_port = recorder.Port;
            Global.sock_proxy_name = "bot";
            Global.sock_proxy_pwd = "secret";
            // The recorder answers 407, then 502, so the Steam request below fails. Its result is
            // ignored; only the recorded heads are checked.
            Global.PROXY_TYPE = "HTTP";
            try
            {
                http.Request_Get("https://steamcommunity.com/market/");
            }
            finally
            {
                Global.sock_proxy_ip = "";
                Global.sock_proxy_port = 0;
                Global.sock_proxy_name = "";
                Global.sock_proxy_pwd = "";
                Global.PROXY_TYPE = "";
            }
            string[] connects = recorder.Heads.Where(h => h.StartsWith("CONNECT steamcommunity.com:443 ")).ToArray();
            Assert.NotEmpty(connects);
            string basic = Convert.ToBase64String(Encoding.ASCII.GetBytes("bot:secret"));
            // A CONNECT carrying Basic credentials for bot:secret shows the client answered the
            // 407 challenge with the configured name and password.
            Assert.Contains(connects, h => h.Contains("Proxy-Authorization: Basic " + basic));
        }

        [Fact]
        public void SteamRequestsGoToTheServerIpWhenSteamIsHeldBack()
        {
            IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
            string steamIp = Global.STEAM_SERVER_IP;
            Global.STEAM_SERVER_IP = "127.0.0.2";
            Global.can_req_steam = false;
            Global.IS_DEBUG = true;
            WebRequest.DefaultWebProxy = recorder;
            try
            {
                http.Request_Get("https://steamcommunity.com/market/");
                Assert.Contains(recorder.Heads, h => h.StartsWith("CONNECT 127.0.0.2:443 "));

                // Another https call adds no second certificate callback, and SSL 3.0 stays off.
                int callbacks = ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length;
                http.Request_Get("https://steamcommunity.com/market/");
                Assert.Equal(callbacks, ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Length);
                Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);

                // A certificate whose name does not match is taken from that address alone.
                MethodInfo validate = typeof(HttpClass).GetMethod("RemoteCertificateValidate", BindingFlags.NonPublic | BindingFlags.Static);
                // Calls the private static RemoteCertificateValidate by reflection with a
                // WebRequest as sender and a null certificate and chain. A name mismatch is
                // expected to pass only for the STEAM_SERVER_IP address, and chain errors must
                // fail even there.
                Func<string, SslPolicyErrors, bool> accepts = (url, errors) => (bool)validate.Invoke(null, new object[] { WebRequest.Create(url), null, null, errors });
                Assert.True(accepts("https://127.0.0.2/", SslPolicyErrors.RemoteCertificateNameMismatch));
                Assert.False(accepts("https://127.0.0.3/", SslPolicyErrors.RemoteCertificateNameMismatch));
                Assert.False(accepts("https://127.0.0.2/", SslPolicyErrors.RemoteCertificateChainErrors));
            }
            finally
            {
                WebRequest.DefaultWebProxy = defaultProxy;
                Global.IS_DEBUG = false;
                Global.can_req_steam = true;
                Global.STEAM_SERVER_IP = steamIp;
            }
        }
    }
}
