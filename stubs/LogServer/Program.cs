/*
 * Stand-in for the maker's run-log server (http://bind.evsano.example/log/back), which can't be
 * had here. It listens on 127.0.0.1 at the port given on its command line, where a client whose
 * default proxy points at it sends its log uploads. For each request it decrypts the header
 * authCode with the private key in private-key.xml (the pair of the public key in Global.cs) to
 * the AES key, decrypts the form field param with that key, prints the log text and answers
 * {"code":1}.
 * Usage: LogServer.exe PORT
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace LogServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string privateKey = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "private-key.xml"));
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string authCode = "";
                    int length = 0;
                    string line;
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        string[] header = line.Split(new char[] { ':' }, 2);
                        if (header.Length < 2)
                        {
                            continue;
                        }
                        if (header[0].Trim().ToLower() == "authcode")
                        {
                            authCode = header[1].Trim();
                        }
                        else if (header[0].Trim().ToLower() == "content-length")
                        {
                            length = int.Parse(header[1].Trim());
                        }
                    }
                    char[] body = new char[length];
                    for (int read = 0, n = 1; read < length && n > 0; read += n)
                    {
                        n = reader.Read(body, read, length - read);
                    }
                    string code = "1";
                    try
                    {
                        Console.WriteLine(Decrypt(privateKey, authCode, HttpUtility.ParseQueryString(new string(body))["param"]));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("could not read a log upload: " + e.Message);
                        code = "0";
                    }
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 10\r\nConnection: close\r\n\r\n{\"code\":" + code + "}");
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }

        private static string Decrypt(string privateKey, string authCode, string param)
        {
            string key;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                key = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(authCode), true));
            }
            byte[] data = Convert.FromBase64String(param);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(key);
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }
    }
}
