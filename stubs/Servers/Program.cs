// Stand-in for the servers the add-in talks to, which these machines lack: Ontime, a Stagetimer
// room (`old`: a desktop app without API v1) and the licence server, which refuses every key.
// One server a process on host:port, with a real countdown that a line on stdin pauses or resumes.
//   Servers ontime|stagetimer|license HOST:PORT [title=… name=… duration=s warning=s danger=s
//       message=… blink secondary=… room=… key=… old]
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ServersStandIn
{
    public class Server : IDisposable
    {
        private readonly string[] args;
        private readonly HttpListener listener = new HttpListener();
        private long start = Now, finish, pause;

        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

        private string Opt(string name, string def = "")
        {
            string a = args.Skip(2).FirstOrDefault(x => x.Split('=')[0] == name);
            return a == null ? def : a.Contains("=") ? a.Substring(name.Length + 1) : "true";
        }

        public Server(params string[] args)
        {
            this.args = args;
            finish = start + (long)(double.Parse(Opt("duration", "600")) * 1000);
            listener.Prefixes.Add("http://" + args[1] + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        (int status, object body) = Answer(c.Request.Url.AbsolutePath.TrimEnd('/'), c.Request.QueryString);
                        byte[] bytes = Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body));
                        c.Response.StatusCode = status;
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was closed.
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        public void Toggle()
        {
            lock (this)
            {
                if (pause == 0) pause = Now;
                else { start += Now - pause; finish += Now - pause; pause = 0; }
            }
        }

        private (int, object) Answer(string path, System.Collections.Specialized.NameValueCollection query)
        {
            lock (this)
            {
                long remaining = finish - (pause != 0 ? pause : Now);
                string message = Opt("message");
                if (args[0] == "license") return (200, new { valid = false, message = "Lizenzschlüssel unbekannt" });
                if (args[0] == "ontime")
                {
                    if (path == "/api/version") return (200, new { payload = "3.8.0" });
                    return (200, new { payload = new {
                        timer = new { current = remaining, duration = finish - start, playback = pause != 0 ? "pause" : "play" },
                        eventNow = new { title = Opt("title", "Vortrag"), timeWarning = int.Parse(Opt("warning", "120")) * 1000, timeDanger = int.Parse(Opt("danger", "60")) * 1000 },
                        message = new { timer = new { text = message, visible = message != "", blink = Opt("blink") != "" }, secondary = Opt("secondary") } } });
                }
                if (Opt("old") != "") return path == "" ? (200, "<html><title>Stagetimer</title></html>") : (404, "Not found");
                if (path == "/v1") return (200, new { ok = true, message = "Stagetimer API v1" });
                if (query["room_id"] != Opt("room") || query["api_key"] != Opt("key")) return (401, new { ok = false, message = "Unauthorized" });
                object data = path == "/v1/test_auth" ? new { room_id = Opt("room") }
                    : path == "/v1/get_status" ? new { timer_id = "t1", running = pause == 0, start, finish, pause, server_time = Now }
                    : path == "/v1/get_timer" ? new { _id = "t1", name = Opt("name", "Vortrag") }
                    : path == "/v1/get_all_messages" ? new[] { new { _id = "m1", text = message, showing = message != "" } } : (object)null;
                return data == null ? (404, (object)new { ok = false, message = "Not found" }) : (200, new { ok = true, data });
            }
        }

        private static void Main(string[] args)
        {
            var server = new Server(args);
            while (Console.ReadLine() != null) server.Toggle();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
