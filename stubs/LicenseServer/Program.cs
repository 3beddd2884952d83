// Stand-in of the GameVault X license server: the API GvxAuth calls (GET <api>/?type=license&name&key&hwid,
// GET <api>/?type=menucheck&sessionid&menu) on 127.0.0.1. It sells nothing, so it holds no key and no
// session: every key and every menu check is refused, with a message.
// Run: mono LicenseServer.exe [port]   (default 24444; the clients then use http://127.0.0.1:PORT/api/1.2/)
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public static class Server
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 24444;
            Start(port);
            Console.WriteLine("license server stand-in on http://127.0.0.1:" + port + "/api/1.2/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1:port until the returned listener is closed.</summary>
        public static HttpListener Start(int port)
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(() => { try { while (true) Answer(l.GetContext()); } catch { } }) { IsBackground = true }.Start();
            return l;
        }

        static void Answer(HttpListenerContext c)
        {
            var q = c.Request.QueryString;
            string json;
            switch (q["type"])
            {
                case "license":
                    string key = q["key"] ?? "", name = q["name"] ?? "";
                    json = "{\"success\":false,\"message\":" + Str(key.Length == 0 ? "no license key given"
                        : (q["hwid"] ?? "") == "" ? "no hwid given" : "license key not valid for " + name) + "}";
                    break;
                case "menucheck":
                    json = "{\"allowed\":\"false\",\"message\":" + Str("no session '" + q["sessionid"] + "': sign in again to use "
                        + q["menu"]) + "}";
                    break;
                default:
                    json = "{\"success\":false,\"message\":" + Str("unknown request type '" + q["type"] + "'") + "}";
                    break;
            }
            var b = Encoding.UTF8.GetBytes(json);
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char ch in s)
                sb.Append(ch == '"' || ch == '\\' ? "\\" + ch : ch < ' ' ? "\\u" + ((int)ch).ToString("x4") : ch.ToString());
            return sb.Append('"').ToString();
        }
    }
}
