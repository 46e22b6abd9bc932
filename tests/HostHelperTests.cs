/*
 * Gives HostHelper.updateHostFile a hosts file it can write in a fresh temporary folder. Mode 1
 * with two entries is expected to replace a.example in place and append c.example. Mode 0 is
 * expected to drop the b.example and c.example lines, whatever their addresses or separators.
 * Comments and blank lines stay in both cases.
 */
using System;
using System.IO;
using Xunit;

namespace Common.Tests
{
    public class HostHelperTests
    {
        [Fact]
        public void HostsFileEntriesAreReplacedAddedAndRemoved()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string previous = Environment.CurrentDirectory;
            // The hosts path is relative, so it resolves against this folder. The previous
            // directory is restored and the folder deleted in finally.
            Environment.CurrentDirectory = folder;
            try
            {
                // Under Mono Environment.SystemDirectory is empty: this file stands in for Windows' hosts file.
                string hosts = "\\drivers\\etc\\hosts";
                File.WriteAllText(hosts, "# comment\n127.0.0.1 localhost\n\n127.0.0.5 a.example\n127.0.0.6\tb.example\n");

                Assert.True(HostHelper.updateHostFile(new[] { "127.0.0.9 a.example", "127.0.0.7 c.example" }, 1));
                Assert.Equal(new[] { "# comment", "127.0.0.1 localhost", "", "127.0.0.9 a.example", "127.0.0.6\tb.example", "127.0.0.7 c.example" }, File.ReadAllLines(hosts));

                Assert.True(HostHelper.updateHostFile(new[] { "127.0.0.6 b.example", "127.0.0.8 c.example" }, 0));
                Assert.Equal(new[] { "# comment", "127.0.0.1 localhost", "", "127.0.0.9 a.example", "127.0.0.7 c.example" }, File.ReadAllLines(hosts));
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(folder, true);
            }
        }
    }
}
