/*
 * Exercises HttpClass's request methods against a local TestServer. xUnit builds the class once
 * per test, so each test gets its own server and client, and Dispose stops the server. Because the
 * server keeps only the last request it saw, each assertion on Headers, Body or RawUrl reads the
 * request made just before it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Xunit;

namespace Common.Tests
{
    public class HttpClassTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        private readonly HttpClass http = new HttpClass();

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void GetKeepsCookiesForTheNextRequest()
        {
            WebResult result = http.Request_Get(server.Url + "cookie");
            Assert.Equal(200, result.status);
            Assert.Equal("ok", result.content);
            Assert.Equal("abc", http.getCookieContainer().GetCookies(new Uri(server.Url))["sid"].Value);

            http.Request_Get(server.Url);
            // The next request must carry that cookie back.
            Assert.Contains("sid=abc", server.Headers["Cookie"]);

            // The 302 to / must be followed, giving the final 200 and "ok" rather than the
            // redirect itself.
            WebResult redirected = http.Request_Get(server.Url + "redirect");
            Assert.Equal(200, redirected.status);
            Assert.Equal("ok", redirected.content);
        }

        [Fact]
        public void GetStreamGivesTheExactBytes()
        {
            WebResult result = http.Request_Get_Stream(server.Url + "bytes");
            Assert.Equal(200, result.status);
            // All 256 byte values must come back unchanged, which any text decoding of the body
            // would break.
            Assert.Equal(TestServer.Bytes, result.stream);
        }

        [Fact]
        public void PostStringSendsAFormBody()
        {
            Assert.Equal(200, http.Request_Post_String(server.Url, "a=1&b=2").status);
            Assert.Equal("a=1&b=2", server.Body);
            Assert.Equal("application/x-www-form-urlencoded; charset=UTF-8", server.Headers["Content-Type"]);
        }

        [Fact]
        public void RequestJsonSendsJson()
        {
            Assert.Equal(200, http.Request_Json(server.Url, "{\"a\":1}").status);
            Assert.Equal("{\"a\":1}", server.Body);
            Assert.Equal("application/json", server.Headers["Content-Type"]);
            // StartsWith, because the Accept header may list more than one type.
            Assert.StartsWith("application/json", server.Headers["Accept"]);
        }

        [Fact]
        public void NameValuePairsGoInTheQueryOrTheForm()
        {
            NameValueCollection data = new NameValueCollection { { "a", "1 2" }, { "b", "&" } };
            http.Request_NV(server.Url + "?x=1", "GET", data);
            // With GET, the pairs are appended to the existing query with '&' and form-encoded:
            // the space becomes '+' and '&' becomes %26.
            Assert.Equal("/?x=1&a=1+2&b=%26", server.RawUrl);

            http.Request_NV(server.Url, "POST", data);
            // With POST, the same encoding goes into the body instead of the URL.
            Assert.Equal("a=1+2&b=%26", server.Body);
            Assert.StartsWith("application/x-www-form-urlencoded", server.Headers["Content-Type"]);
        }

        [Fact]
        public void ExtraHeadersReachTheServer()
        {
            http.Request_Get(server.Url, new Dictionary<string, string>
            {
                { HttpClass.REFERER, "http://example.test/from" },
                { HttpClass.ACCEPT, "text/plain" },
                { "X-Bot", "7" }
            });
            Assert.Equal("http://example.test/from", server.Headers["Referer"]);
            Assert.Equal("text/plain", server.Headers["Accept"]);
            Assert.Equal("7", server.Headers["X-Bot"]);
        }

        [Fact]
        public void FailuresGiveTheirStatusBodyOrError()
        {
            // A 404 must still give its status and its body, not the error text.
            WebResult missing = http.Request_Get(server.Url + "missing");
            Assert.Equal(404, missing.status);
            Assert.Equal("not here", missing.content);

            // Nothing listens on a port just freed, so the connection fails. That case is expected
            // to give status 0 with an error text, while a string that is not a URL gives -1.
            WebResult unreachable = http.Request_Get("http://127.0.0.1:" + TestServer.FreePort() + "/");
            Assert.Equal(0, unreachable.status);
            Assert.False(string.IsNullOrEmpty(unreachable.exContent));

            WebResult broken = http.Request_Get("not a url");
            Assert.Equal(-1, broken.status);
            Assert.False(string.IsNullOrEmpty(broken.exContent));
        }
    }
}
