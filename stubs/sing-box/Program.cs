// STAND-IN for the sing-box core (the real core is a Go program that no registry here serves).
// It reads the config FeiTi writes and does the plain work FeiTi needs from it: the Clash API with
// its secret, each mixed inbound as an HTTP proxy that connects straight to the destination (it
// speaks no node protocol) and counts the bytes, delay tests (TCP connect to the node's server, then
// a direct fetch of the test URL), selector and urltest groups, and sing-box-style log lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FeiTi.Core;

namespace SingBoxStandIn
{
    class Outbound
    {
        public string Tag, Type, Server, Now;
        public int Port;
        public List<string> Members = new List<string>();
        public bool IsGroup { get { return Type == "selector" || Type == "urltest"; } }
    }

    class Conn
    {
        public string Id = Guid.NewGuid().ToString(), Host, Inbound;
        public long Up, Down;
        public DateTime Start = DateTime.UtcNow;
    }

    static class Program
    {
        static readonly Dictionary<string, Outbound> outs = new Dictionary<string, Outbound>();
        static readonly Dictionary<string, Conn> conns = new Dictionary<string, Conn>();
        static long upTotal, downTotal;
        static string secret = "";
        static readonly Stopwatch clock = Stopwatch.StartNew();

        static void Log(string level, string msg)
        {
            var now = DateTime.Now;
            Console.WriteLine(now.ToString("zzz").Replace(":", "") + now.ToString(" yyyy-MM-dd HH:mm:ss ") + level + " " + msg);
        }

        static int Fatal(string msg)
        {
            Console.WriteLine("FATAL[" + (clock.ElapsedMilliseconds / 1000).ToString("0000") + "] start service: " + msg);
            return 1;
        }

        static int Main(string[] args)
        {
            int c = Array.IndexOf(args, "-c");
            if (args.Length == 0 || args[0] != "run" || c < 0 || c + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: sing-box run -c <config> [-D <dir>]");
                return 1;
            }
            Dictionary<string, object> cfg;
            try { cfg = Json.ParseObject(File.ReadAllText(args[c + 1])); }
            catch (Exception ex) { Console.WriteLine("FATAL[0000] decode config: " + ex.Message); return 1; }

            foreach (var o in (Json.Arr(cfg, "outbounds") ?? new List<object>()).OfType<Dictionary<string, object>>())
            {
                var ob = new Outbound { Tag = Json.Str(o, "tag"), Type = Json.Str(o, "type"), Server = Json.Str(o, "server"), Port = (int)Json.Num(o, "server_port") };
                ob.Members = (Json.Arr(o, "outbounds") ?? new List<object>()).Select(x => x as string).ToList();
                ob.Now = Json.Str(o, "default", ob.Members.FirstOrDefault() ?? "");
                outs[ob.Tag] = ob;
            }

            var exp = cfg.TryGetValue("experimental", out var e) ? e as Dictionary<string, object> : null;
            var clash = exp != null && exp.TryGetValue("clash_api", out var ca) ? ca as Dictionary<string, object> : null;
            string api = Json.Str(clash, "external_controller");
            secret = Json.Str(clash, "secret");

            foreach (var i in (Json.Arr(cfg, "inbounds") ?? new List<object>()).OfType<Dictionary<string, object>>())
            {
                string tag = Json.Str(i, "tag"), type = Json.Str(i, "type");
                // The sing-box core accepts many inbound types, such as socks, http and tun. This
                // stub skips every type except mixed and only logs a warning.
                if (type != "mixed") { Log("WARN", "inbound/" + type + "[" + tag + "]: not supported by this stand-in, skipped"); continue; }
                int port = (int)Json.Num(i, "listen_port");
                var l = new TcpListener(IPAddress.Parse(Json.Str(i, "listen", "127.0.0.1")), port);
                try { l.Start(); }
                catch (SocketException ex)
                {
                    return Fatal("start inbound/mixed[" + tag + "]: listen tcp 127.0.0.1:" + port + ": bind: " + (ex.SocketErrorCode == SocketError.AddressAlreadyInUse ? "address already in use" : ex.Message));
                }
                Log("INFO", "inbound/mixed[" + tag + "]: tcp server started at 127.0.0.1:" + port);
                new Thread(() => Accept(l, tag)) { IsBackground = true }.Start();
            }

            if (api != "")
            {
                var h = new HttpListener();
                h.Prefixes.Add("http://" + api + "/");
                try { h.Start(); }
                catch (Exception ex) { return Fatal("start clash-api: listen tcp " + api + ": bind: address already in use (" + ex.Message + ")"); }
                Log("INFO", "clash-api: restful api listening at " + api);
                new Thread(() => Serve(h)) { IsBackground = true }.Start();
            }
            Log("INFO", "sing-box started (" + (clock.ElapsedMilliseconds / 1000.0).ToString("0.00") + "s)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // ---------- mixed inbound: plain HTTP proxy ----------
        static void Accept(TcpListener l, string tag)
        {
            while (true)
            {
                var client = l.AcceptTcpClient();
                Task.Run(() => Proxy(client, tag));
            }
        }

        static void Proxy(TcpClient client, string tag)
        {
            var conn = new Conn { Inbound = tag };
            string id = conn.Id.Substring(0, 8);
            try
            {
                using (client)
                {
                    var cs = client.GetStream();
                    // In sing-box a mixed inbound also speaks SOCKS4/5 on the same port. Here the
                    // first bytes are read only as an HTTP request head, so a SOCKS client gets
                    // nothing useful.
                    var head = ReadHead(cs);
                    if (head == null) return;
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var first = lines[0].Split(' ');
                    string host;
                    int port;
                    byte[] forward = null;
                    if (first[0] == "CONNECT")
                    {
                        int colon = first[1].LastIndexOf(':');
                        host = first[1].Substring(0, colon);
                        port = int.Parse(first[1].Substring(colon + 1));
                    }
                    else
                    {
                        // absolute-URI request: sent on in origin form, one request per connection
                        var uri = new Uri(first[1]);
                        host = uri.Host; port = uri.Port;
                        var sb = new StringBuilder(first[0] + " " + uri.PathAndQuery + " " + first[2] + "\r\n");
                        foreach (var h in lines.Skip(1).Where(x => x != "" && !x.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !x.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)))
                            sb.Append(h).Append("\r\n");
                        forward = Encoding.ASCII.GetBytes(sb.Append("Connection: close\r\n\r\n").ToString());
                    }
                    conn.Host = host + ":" + port;
                    Log("INFO", "[" + id + "] inbound/mixed[" + tag + "]: inbound connection to " + conn.Host);
                    using (var remote = new TcpClient())
                    {
                        try { remote.Connect(host, port); }
                        catch (SocketException ex)
                        {
                            Log("ERROR", "[" + id + "] connection: open connection to " + conn.Host + " using outbound/direct[direct]: dial tcp " + conn.Host + ": " + ex.Message);
                            var bad = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                            cs.Write(bad, 0, bad.Length);
                            return;
                        }
                        lock (conns) conns[conn.Id] = conn;
                        var rs = remote.GetStream();
                        if (forward == null)
                        {
                            var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                            cs.Write(ok, 0, ok.Length);
                        }
                        else
                        {
                            rs.Write(forward, 0, forward.Length);
                            Count(conn, forward.Length, false);
                            // one request per connection: the answer says so, or the client would reuse it
                            var answer = ReadHead(rs);
                            if (answer == null) return;
                            var kept = answer.Split(new[] { "\r\n" }, StringSplitOptions.None).Where(x => !x.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) && !x.StartsWith("Keep-Alive:", StringComparison.OrdinalIgnoreCase));
                            var back = Encoding.ASCII.GetBytes(string.Join("\r\n", kept) + "\r\nConnection: close\r\n\r\n");
                            cs.Write(back, 0, back.Length);
                            Count(conn, back.Length, true);
                        }
                        var up = Task.Run(() => Pump(cs, rs, conn, false));
                        Pump(rs, cs, conn, true);
                        try { client.Client.Shutdown(SocketShutdown.Both); } catch { }
                        up.Wait(2000);
                    }
                }
            }
            catch (Exception ex) { Log("ERROR", "[" + id + "] inbound/mixed[" + tag + "]: " + ex.Message); }
            finally { lock (conns) conns.Remove(conn.Id); }
        }

        static string ReadHead(Stream s)
        {
            var buf = new List<byte>();
            while (buf.Count < 65536)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                buf.Add((byte)b);
                int n = buf.Count;
                if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n')
                    return Encoding.ASCII.GetString(buf.ToArray(), 0, n - 4);
            }
            return null;
        }

        static void Count(Conn c, long n, bool down)
        {
            if (down) { Interlocked.Add(ref c.Down, n); Interlocked.Add(ref downTotal, n); }
            else { Interlocked.Add(ref c.Up, n); Interlocked.Add(ref upTotal, n); }
        }

        static void Pump(Stream from, Stream to, Conn c, bool down)
        {
            var buf = new byte[16384];
            try
            {
                int n;
                while ((n = from.Read(buf, 0, buf.Length)) > 0) { to.Write(buf, 0, n); Count(c, n, down); }
            }
            catch { }
        }

        // ---------- delay ----------
        static Outbound Resolve(string tag)
        {
            var seen = new HashSet<string>();
            while (outs.TryGetValue(tag, out var o) && o.IsGroup && seen.Add(tag)) tag = o.Now;
            return outs.TryGetValue(tag, out var r) ? r : null;
        }

        /// <summary>TCP connect to the node's server, then the test URL fetched directly; -1 on failure.</summary>
        static int Delay(string tag, string url, int timeout)
        {
            var o = Resolve(tag);
            if (o == null || o.IsGroup) return -1;
            var sw = Stopwatch.StartNew();
            try
            {
                if (o.Type != "direct")
                    using (var t = new TcpClient())
                        if (!t.ConnectAsync(o.Server, o.Port).Wait(timeout)) return -1;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = null;
                req.Timeout = req.ReadWriteTimeout = Math.Max(1, timeout - (int)sw.ElapsedMilliseconds);
                using (req.GetResponse()) { }
                return Math.Max(1, (int)sw.ElapsedMilliseconds);
            }
            catch { return -1; }
        }

        // ---------- Clash API ----------
        static void Serve(HttpListener h)
        {
            while (true)
            {
                var ctx = h.GetContext();
                Task.Run(() =>
                {
                    try { Handle(ctx); }
                    catch (Exception ex) { try { Reply(ctx, 500, new Dictionary<string, object> { ["message"] = ex.Message }); } catch { } }
                });
            }
        }

        static void Reply(HttpListenerContext ctx, int code, object body)
        {
            ctx.Response.StatusCode = code;
            if (body != null)
            {
                var b = Encoding.UTF8.GetBytes(Json.Stringify(body, false));
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
            }
            ctx.Response.Close();
        }

        static Dictionary<string, object> Message(string m) { return new Dictionary<string, object> { ["message"] = m }; }

        static Dictionary<string, object> Describe(Outbound o)
        {
            var d = new Dictionary<string, object> { ["name"] = o.Tag, ["type"] = o.Type == "urltest" ? "URLTest" : o.Type == "selector" ? "Selector" : o.Type };
            if (o.IsGroup) { d["now"] = o.Now; d["all"] = o.Members.Cast<object>().ToList(); }
            return d;
        }

        static void Handle(HttpListenerContext ctx)
        {
            if (secret != "" && ctx.Request.Headers["Authorization"] != "Bearer " + secret) { Reply(ctx, 401, Message("Unauthorized")); return; }
            var q = ctx.Request.QueryString;
            var seg = ctx.Request.RawUrl.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string method = ctx.Request.HttpMethod;
            int timeout = int.TryParse(q["timeout"], out int t) ? t : 5000;
            string url = q["url"] ?? "";

            // The Clash API also serves paths such as /version, /configs, /traffic and a GET
            // /proxies that lists every outbound. In this stub anything other than the root,
            // /connections and a named outbound gives 404.
            if (seg.Length == 1 && seg[0] == "") { Reply(ctx, 200, new Dictionary<string, object> { ["hello"] = "clash" }); return; }
            // Any HTTP method returns the list here, whereas in the Clash API DELETE on
            // /connections closes the connections.
            if (seg[0] == "connections")
            {
                List<object> list;
                lock (conns) list = conns.Values.Select(c => (object)new Dictionary<string, object>
                {
                    // chains is always "direct" here. sing-box reports the outbounds the
                    // connection actually used, and rule holds the inbound tag instead of a
                    // matched rule.
                    ["id"] = c.Id, ["upload"] = c.Up, ["download"] = c.Down, ["start"] = c.Start.ToString("o"),
                    ["metadata"] = new Dictionary<string, object> { ["host"] = c.Host, ["type"] = "HTTP" },
                    ["chains"] = new List<object> { "direct" }, ["rule"] = c.Inbound
                }).ToList();
                Reply(ctx, 200, new Dictionary<string, object> { ["downloadTotal"] = Interlocked.Read(ref downTotal), ["uploadTotal"] = Interlocked.Read(ref upTotal), ["connections"] = list });
                return;
            }
            if (seg.Length < 2 || !outs.TryGetValue(seg[1], out var o)) { Reply(ctx, 404, Message("Resource not found")); return; }

            if (seg[0] == "proxies" && seg.Length == 2 && method == "GET") { Reply(ctx, 200, Describe(o)); return; }
            if (seg[0] == "proxies" && seg.Length == 2 && method == "PUT")
            {
                string name = Json.Str(Json.ParseObject(new StreamReader(ctx.Request.InputStream).ReadToEnd()), "name");
                if (o.Type != "selector" || !o.Members.Contains(name)) { Reply(ctx, 400, Message("Selector update error: not found")); return; }
                o.Now = name;
                Log("INFO", "outbound/selector[" + o.Tag + "]: switched to " + name);
                Reply(ctx, 204, null);
                return;
            }
            if (seg[0] == "proxies" && seg.Length == 3 && seg[2] == "delay")
            {
                int d = Delay(o.Tag, url, timeout);
                if (d > 0) Reply(ctx, 200, new Dictionary<string, object> { ["delay"] = d });
                else Reply(ctx, 504, Message("Timeout"));
                return;
            }
            if (seg[0] == "group" && seg.Length == 3 && seg[2] == "delay" && o.IsGroup)
            {
                var tasks = o.Members.Select(m => Task.Run(() => (m, d: Delay(m, url, timeout)))).ToArray();
                Task.WaitAll(tasks);
                var res = tasks.Select(x => x.Result).Where(x => x.d > 0).ToList();
                if (o.Type == "urltest" && res.Count > 0)
                {
                    o.Now = res.OrderBy(x => x.d).First().m;
                    Log("INFO", "outbound/urltest[" + o.Tag + "]: selected " + o.Now);
                }
                Reply(ctx, 200, res.ToDictionary(x => x.m, x => (object)x.d));
                return;
            }
            Reply(ctx, 404, Message("Resource not found"));
        }
    }
}
