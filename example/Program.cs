/*
 * The library's start: stores an HttpClass for a steam id, gets it back through Global, fetches a
 * URL with it and prints the status, the body (or the error) and the cookies the client holds.
 * Usage: Example.exe STEAM_ID URL
 */
using System;
using System.Net;
using Common;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Global.httpDictionary[args[0]] = new HttpClass();
            HttpClass http = Global.getHttpClassBySteamId(args[0]);
            WebResult result = http.Request_Get(args[1]);
            Console.WriteLine("status: " + result.status);
            Console.WriteLine(result.content ?? result.exContent);
            foreach (Cookie cookie in http.getCookieContainer().GetCookies(new Uri(args[1])))
            {
                Console.WriteLine("cookie: " + cookie.Name + "=" + cookie.Value);
            }
        }
    }
}
