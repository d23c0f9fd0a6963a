// Stand-in for the live platforms' room servers and the cloud configuration server, which can't be
// had here; everything listens on 127.0.0.1 only, on the ports in settings.json.
// Room server: TCP (one JSON text per line) and WebSocket (one JSON text per frame). A client sends
// {"cmd":"join","room":R,"cookies":{..}} (WebSocket cookies may also come with the handshake),
// {"cmd":"send","text":T}, {"cmd":"whois","cookies":{..}} and {"cmd":"ping"}; it gets "joined",
// "login" (when a cookie value is in users.json), "user" (the whois answer, null when unknown) and
// the room's events: chat, gift, follow, join, notice, prop, gifts. Events are typed on standard
// input (see Typed) or come from a logged-in client's send, and go to every client in that room.
// Cloud: POST /api/query answers descriptors.json; each PUT /api/report/{platform}/{command} is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Calabash.Stubs.LiveServer
{
    /// <summary>
    /// One client of the room server: Room is set once it joins, User once its cookies log it in.
    /// </summary>
    class Peer
    {
        internal string Room;
        internal JObject User;
        internal Action<string> Send;
    }

    class WsClient : WebSocketBehavior
    {
        Peer peer;

        protected override void OnOpen()
        {
            peer = new Peer { Send = Send };
            lock (Program.peers) Program.peers.Add(peer);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var cookies = new JObject();
            foreach (WebSocketSharp.Net.Cookie c in Context.CookieCollection) cookies[c.Name] = c.Value;
            Program.Handle(peer, e.Data, cookies);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (Program.peers) Program.peers.Remove(peer);
        }
    }

    static class Program
    {
        internal static readonly List<Peer> peers = new List<Peer>();
        static JObject users;
        static JArray descriptors;

        /// <summary>
        /// The one argument, when given, is another settings file; the data files sit beside it.
        /// </summary>
        static void Main(string[] args)
        {
            var settingsFile = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json"));
            var dir = Path.GetDirectoryName(settingsFile);
            var settings = JObject.Parse(File.ReadAllText(settingsFile));
            int tcpPort = (int)settings["tcpPort"], wsPort = (int)settings["wsPort"], httpPort = (int)settings["httpPort"];
            users = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(dir, (string)settings["users"])))["users"];
            var text = File.ReadAllText(Path.Combine(dir, (string)settings["descriptors"]))
                .Replace("\"{tcpPort}\"", tcpPort.ToString()).Replace("{wsPort}", wsPort.ToString());
            descriptors = (JArray)JObject.Parse(text)["descriptors"];

            var tcp = new TcpListener(IPAddress.Loopback, tcpPort);
            tcp.Start();
            Background(() => { while (true) { var client = tcp.AcceptTcpClient(); Background(() => ServeTcp(client)); } });
            var ws = new WebSocketServer(IPAddress.Loopback, wsPort);
            ws.AddWebSocketService<WsClient>("/");
            ws.Start();
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            http.Start();
            Background(() =>
            {
                while (true)
                {
                    var c = http.GetContext();
                    try { ServeHttp(c); } catch (Exception e) { Console.WriteLine($"bad request {c.Request.Url}: {e.Message}"); c.Response.Abort(); }
                }
            });
            Console.WriteLine($"ready tcp={tcpPort} ws={wsPort} http={httpPort}");

            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim().Length > 0) Console.WriteLine(Typed(line));
            // Standard input may end (or never be open): the servers keep running until killed.
            Thread.Sleep(Timeout.Infinite);
        }

        static void Background(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Relays one typed line to its room. Lines (the last field takes the rest of the line):
        /// chat ROOM USERID TEXT | gift ROOM USERID GIFTID [COUNT] | follow ROOM USERID |
        /// join ROOM USERID | notice ROOM TEXT | prop ROOM NAME VALUE | gifts ROOM GIFTID[,GIFTID..]
        /// </summary>
        static string Typed(string line)
        {
            try
            {
                var w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                var rest = w.Length > 2 ? w[2] : "";
                var a = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                var msg = new JObject { ["cmd"] = w[0], ["room"] = w[1] };
                switch (w[0])
                {
                    case "chat": msg["user"] = UserById(a[0]); msg["text"] = a.Length > 1 ? a[1] : ""; break;
                    case "gift":
                        var g = a[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        msg["user"] = UserById(a[0]); msg["gift"] = g[0]; msg["count"] = g.Length > 1 ? int.Parse(g[1]) : 1;
                        break;
                    case "follow": case "join": msg["user"] = UserById(a[0]); break;
                    case "notice": msg["text"] = rest; break;
                    case "prop": msg["name"] = a[0]; msg["value"] = a[1]; break;
                    case "gifts": msg["gifts"] = new JArray(rest.Split(',', StringSplitOptions.RemoveEmptyEntries)); break;
                    default: throw new FormatException();
                }
                return $"{w[0]} relayed to {Relay(w[1], msg)} client(s) in {w[1]}";
            }
            catch (Exception)
            {
                return "usage: chat ROOM USERID TEXT | gift ROOM USERID GIFTID [COUNT] | follow ROOM USERID | join ROOM USERID"
                    + " | notice ROOM TEXT | prop ROOM NAME VALUE | gifts ROOM GIFTID[,GIFTID..]";
            }
        }

        static int Relay(string room, JObject msg)
        {
            var text = msg.ToString(Formatting.None);
            List<Peer> targets;
            lock (peers) targets = peers.Where(p => p.Room == room).ToList();
            foreach (var p in targets)
            {
                try { p.Send(text); } catch (Exception) { }
            }
            return targets.Count;
        }

        static JObject UserById(string id)
        {
            return (JObject)users.Properties().Select(p => p.Value).FirstOrDefault(u => (string)u["id"] == id) ?? new JObject { ["id"] = id, ["name"] = id };
        }

        /// <summary>
        /// The user whose value one of these cookies holds, or null.
        /// </summary>
        static JObject Whois(JToken cookies)
        {
            var values = cookies is JObject o ? o.Properties().Select(p => (string)p.Value) : Enumerable.Empty<string>();
            return values.Where(v => v != null && users[v] != null).Select(v => (JObject)users[v]).FirstOrDefault();
        }

        internal static void Handle(Peer peer, string text, JObject cookies)
        {
            try
            {
                var msg = JObject.Parse(text);
                switch ((string)msg["cmd"])
                {
                    case "join":
                        if (msg["cookies"] is JObject sent) cookies.Merge(sent);
                        peer.Room = (string)msg["room"];
                        peer.User = Whois(cookies);
                        peer.Send(new JObject
                        {
                            ["cmd"] = "joined", ["room"] = peer.Room, ["title"] = $"Stand-in room {peer.Room}",
                            ["anchor"] = new JObject { ["id"] = $"anchor-{peer.Room}", ["name"] = $"Anchor of {peer.Room}" }
                        }.ToString(Formatting.None));
                        if (peer.User != null) peer.Send(new JObject { ["cmd"] = "login", ["user"] = peer.User }.ToString(Formatting.None));
                        Console.WriteLine($"{(string)peer.User?["name"] ?? "a guest"} joined {peer.Room}");
                        break;
                    case "send":
                        if (peer.User == null || peer.Room == null) break;
                        Console.WriteLine($"danmu from {peer.User["name"]} relayed to {Relay(peer.Room, new JObject { ["cmd"] = "chat", ["room"] = peer.Room, ["user"] = peer.User, ["text"] = msg["text"] })} client(s) in {peer.Room}");
                        break;
                    case "whois":
                        peer.Send(new JObject { ["cmd"] = "user", ["user"] = Whois(msg["cookies"]) }.ToString(Formatting.None));
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"bad client line {text}: {e.Message}");
            }
        }

        static void ServeTcp(TcpClient client)
        {
            var stream = client.GetStream();
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            var peer = new Peer { Send = s => { lock (writer) writer.Write(s + "\n"); } };
            lock (peers) peers.Add(peer);
            try
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    if (line.Trim().Length > 0) Handle(peer, line, new JObject());
            }
            catch (Exception) { }
            finally
            {
                lock (peers) peers.Remove(peer);
                client.Close();
            }
        }

        static void ServeHttp(HttpListenerContext c)
        {
            var body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var path = c.Request.Url.AbsolutePath;
            var answer = "";
            if (c.Request.HttpMethod == "POST" && path == "/api/query")
            {
                var asked = JArray.Parse(body);
                var changed = descriptors.Where(d => asked.Any(x => (string)x["platformId"] == (string)d["data"]["platformId"] && (string)x["version"] != (string)d["version"])).ToList();
                answer = new JArray(changed).ToString(Formatting.None);
                Console.WriteLine($"query {string.Join(",", asked.Select(x => x["platformId"]))}: {changed.Count} descriptor(s) sent");
            }
            else if (c.Request.HttpMethod == "PUT" && path.StartsWith("/api/report/"))
                Console.WriteLine($"report {path.Substring(12).Replace('/', ' ')} {body}");
            else
                c.Response.StatusCode = 404;
            var bytes = Encoding.UTF8.GetBytes(answer);
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }
}
