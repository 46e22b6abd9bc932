/*
 * Rewrites the Windows hosts file to add or replace entries (type 1) or to delete matching entries
 * (any other type). The file is read line by line into a buffer, changed lines are swapped or
 * dropped, and the whole file is then written back. Entries are matched on whitespace-separated
 * fields: the first field is the address and the second is the host name.
 */
using System;
using System.IO;
using System.Text;

namespace Common
{
    public class HostHelper
    { 
        /// <summary>
        /// Each entry in hosts is an "address name" string. In type 1 a matched entry is
        /// overwritten with "" in the caller's own array, so the array changes after the call.
        /// </summary>
        public static bool updateHostFile(string[] hosts, int type)
        {
            try
            {
                string systemDir = Environment.SystemDirectory;

                // For example, a system directory of C:\Windows\System32 gives
                // C:\Windows\System32\drivers\etc\hosts. If the file does not exist, nothing is
                // read or written.
                string path = string.Format("{0}\\drivers\\etc\\hosts", systemDir);
                if (File.Exists(path))
                {
                    StreamReader sr = new StreamReader(path);
                    StringBuilder content = new StringBuilder();
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // Lines that start with # and lines that are exactly empty are copied
                        // unchanged. A line with spaces before its # is not treated this way and
                        // goes through field matching.
                        if (line.IndexOf("#") == 0 || "".Equals(line))
                        {
                            content.AppendLine(line);
                            continue;
                        }
                        bool isFind = false;
                        for (int i = 0; i < hosts.Length; i++)
                        {
                            // Entries already used by an earlier line are now "", so a second line
                            // for the same host name stays as it is.
                            if (String.IsNullOrEmpty(hosts[i]))
                            {
                                continue;
                            }

                            String[] srcHosts = line.Split(new string[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries);
                            String[] checkHost = hosts[i].Split(new string[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries);
                            // Lines or entries with fewer than two fields never match, so a line
                            // like that is copied unchanged.
                            if (srcHosts.Length < 2 || checkHost.Length < 2)
                            {
                                continue;
                            }

                            if (type == 1)
                            {
                                if (srcHosts[1] == checkHost[1])
                                {
                                    content.AppendLine(hosts[i]);
                                    hosts[i] = "";
                                    isFind = true;
                                    break;
                                }
                            }
                            else
                            {
                                // Remove mode needs both the address and the host name to match.
                                // Appending "" adds nothing, so the matched line is left out of
                                // the output.
                                if (srcHosts[0] == checkHost[0] && srcHosts[1] == checkHost[1])
                                {
                                    content.Append("");
                                    isFind = true;
                                    break;
                                }
                            }
                        }
                        if (!isFind)
                        {
                            content.AppendLine(line);
                        }
                    }
                    sr.Close();
                    sr.Dispose();
                    #region 如果是
                    // Entries that matched no existing line are appended at the end of the file as
                    // new lines.
                    if (type == 1)
                    {
                        foreach (String host in hosts)
                        {
                            if (!String.IsNullOrEmpty(host))
                            {
                                content.AppendLine(host);
                            }

                        }
                    }
                    #endregion
                    // The file is overwritten in full, which needs write access to it. A failure
                    // to open or write it goes to the catch below, which drops the message.
                    StreamWriter sw = new StreamWriter(path, false);
                    sw.Write(content.ToString());
                    sw.Close();
                    sw.Dispose();
                    return true;
                }
            }
            catch (Exception e) { string message = e.Message; }
            // Only a file that was written gives true; a missing file or a failure gives false.
            return false;
        }
    }
}
