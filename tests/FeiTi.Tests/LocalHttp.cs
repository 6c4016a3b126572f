/*
 * Provides loopback servers and a core process for tests. LocalHttp listens on a free port and
 * hands each request to the handler on its own task, closing the response even if the handler
 * throws. DeadPort binds a socket without listening, so connecting is refused. TestCore tags the
 * nodes, picks consecutive free ports, writes a config through ConfigBuilder, then optionally
 * starts CoreRunner and waits until the Clash API reports ready.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FeiTi.Win;

namespace FeiTi.Tests
{
    /// <summary>An HttpListener on 127.0.0.1 answering through the test's handler.</summary>
    public sealed class LocalHttp : IDisposable
    {
        readonly HttpListener h = new HttpListener();
        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port + "/";

        public LocalHttp(Action<HttpListenerContext> handle)
        {
            // The search for a free port starts at a random point from 30000 to 49999.
            Port = Net.FindFreePort(30000 + new Random().Next(20000));
            h.Prefixes.Add(Url);
            h.Start();
            Task.Run(() =>
            {
                while (h.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is stopped, which ends the loop.
                    try { ctx = h.GetContext(); } catch { return; }
                    Task.Run(() => { try { handle(ctx); } catch { } try { ctx.Response.Close(); } catch { } });
                }
            });
        }

        public static void Send(HttpListenerContext ctx, int code, string body)
        {
            var b = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = code;
            // Status and length must be set before the first write to OutputStream.
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }

        public void Dispose() { try { h.Stop(); h.Close(); } catch { } }

        /// <summary>
        /// Holds every DeadPort socket for the life of the process so its port stays bound.
        /// </summary>
        static readonly System.Collections.Generic.List<System.Net.Sockets.Socket> held = new System.Collections.Generic.List<System.Net.Sockets.Socket>();

        /// <summary>A port bound but never listening: connections are refused and no one else gets it.</summary>
        public static int DeadPort()
        {
            var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            lock (held) held.Add(s);
            return ((IPEndPoint)s.LocalEndPoint).Port;
        }
    }
}

namespace FeiTi.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using FeiTi.Core;

    /// <summary>The stand-in core started through ConfigBuilder and CoreRunner, as Connect does.</summary>
    public sealed class TestCore : IDisposable
    {
        public readonly CoreRunner Runner = new CoreRunner();
        public readonly ClashApi Api;
        public readonly int Mixed, ApiPort;
        public readonly List<int> Probes = new List<int>();
        public readonly string Config;

        public TestCore(List<Node> nodes, bool start = true)
        {
            ConfigBuilder.AssignTags(nodes);
            Mixed = Net.FindFreePort(21000 + new Random().Next(5000));
            ApiPort = Net.FindFreePort(Mixed + 1);
            // Each probe port is searched from one past the previous one: with ApiPort 21501 and
            // every port free, the probes are 21502 to 21505.
            for (int i = 0, p = ApiPort + 1; i < 4; i++, p++) { p = Net.FindFreePort(p); Probes.Add(p); }
            var o = new BuildOptions { Nodes = nodes, MixedPort = Mixed, ApiPort = ApiPort, ProbePorts = Probes, ApiSecret = "s3", Global = true, LocalDns = "127.0.0.1" };
            string dir = CoreTests.TempDir();
            Config = Path.Combine(dir, "config.json");
            File.WriteAllText(Config, Json.Stringify(ConfigBuilder.Build(o), true));
            // The secret must match the ApiSecret written into the config above.
            Api = new ClashApi(ApiPort, "s3");
            // With start false, the config and Api exist but no core process runs.
            if (!start) return;
            Runner.Start(Config, dir);
            if (!CoreRunTests.WaitFor(Api.Ready)) throw new Exception("core not ready: " + Runner.RecentLog);
        }

        public void Dispose() { Runner.Stop(); }
    }
}
