/*
 * Checks two things on Global. A stored HttpClass comes back by its steam id. The text given to
 * postRunLog, and the body of a failed HttpClass request, reach a separately started LogServer
 * process and are printed there decrypted.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Common.Tests
{
    public class GlobalTests
    {
        [Fact]
        public void StoredClientComesBackBySteamId()
        {
            HttpClass http = new HttpClass();
            Global.httpDictionary["76561198000000001"] = http;
            Assert.Same(http, Global.getHttpClassBySteamId("76561198000000001"));
            // An unknown id and a null id are both expected to give null rather than throw.
            Assert.Null(Global.getHttpClassBySteamId("76561198000000002"));
            Assert.Null(Global.getHttpClassBySteamId(null));
        }

        [Fact]
        public void RunLogsArriveDecryptedAtTheLogServer()
        {
            int port = TestServer.FreePort();
            // LogServer.exe is run under mono with the chosen port as its only argument. Its UTF-8
            // standard output is captured line by line into printed.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogServer.exe") + " " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            ConcurrentQueue<string> printed = new ConcurrentQueue<string>();
            IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
            using (TestServer server = new TestServer())
            using (Process logServer = Process.Start(start))
            {
                logServer.OutputDataReceived += (sender, e) => { if (e.Data != null) printed.Enqueue(e.Data); };
                logServer.BeginOutputReadLine();
                // Global is process-wide, so each setting here is put back in the finally block.
                Global.IS_DEBUG = true;
                // LogServer receives the uploads because the default proxy points at it.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
                try
                {
                    // The log server's first printed line is its "listening" message. Waiting for
                    // any line, for up to 10 seconds, keeps the uploads from being sent before it
                    // accepts connections.
                    SpinWait.SpinUntil(() => printed.Any(), 10000);
                    Global.postRunLog("bot 1 started");
                    // Non-ASCII text checks that UTF-8 survives the encryption, the decryption and
                    // the console output.
                    Global.postRunLog("报价发送失败：库存不足");
                    // A failed request hands its body to the run log too.
                    new HttpClass().Request_Get(server.Url + "missing");
                    string[] expected = { "bot 1 started", "报价发送失败：库存不足", "not here" };
                    // Each expected text must appear as a whole printed line within 20 seconds. On
                    // failure, the message shows everything the server printed.
                    Assert.True(SpinWait.SpinUntil(() => expected.All(printed.Contains), 20000), string.Join("\n", printed));
                }
                finally
                {
                    // Restoring the proxy keeps later tests from being sent to a log server that
                    // is about to be killed.
                    WebRequest.DefaultWebProxy = defaultProxy;
                    Global.IS_DEBUG = false;
                    logServer.Kill();
                }
            }
        }
    }
}
