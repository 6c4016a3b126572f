using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using FeiTi.Core;
using FeiTi.Win;
using Microsoft.Win32;
using Xunit;

namespace FeiTi.Tests
{
    public class CoreRunTests
    {
        public static bool WaitFor(Func<bool> f, int ms = 15000)
        {
            for (int i = 0; i < ms / 100; i++) { if (f()) return true; Thread.Sleep(100); }
            return f();
        }

        [Fact]
        public async System.Threading.Tasks.Task Stand_in_core_runs_the_config_and_answers_the_api()
        {
            var live = new TcpListener(IPAddress.Loopback, 0); live.Start();
            var dead = new TcpListener(IPAddress.Loopback, 0); dead.Start();
            int livePort = ((IPEndPoint)live.LocalEndpoint).Port, deadPort = ((IPEndPoint)dead.LocalEndpoint).Port;
            dead.Stop();
            var blob = new string('x', 200000);
            using (var web = new LocalHttp(ctx => LocalHttp.Send(ctx, ctx.Request.Url.AbsolutePath == "/big" ? 200 : 204, ctx.Request.Url.AbsolutePath == "/big" ? blob : "")))
            {
                ConfigBuilder.TestUrl = web.Url + "gen204";
                var nodes = LinkParser.ParseContent($"trojan://p@127.0.0.1:{livePort}#live\ntrojan://p@127.0.0.1:{deadPort}#dead").Nodes;
                ConfigBuilder.AssignTags(nodes);
                int mixed = Net.FindFreePort(21000), api = Net.FindFreePort(mixed + 1);
                var probes = new List<int>();
                for (int i = 0, p = api + 1; i < 4; i++, p++) { p = Net.FindFreePort(p); probes.Add(p); }
                var o = new BuildOptions { Nodes = nodes, MixedPort = mixed, ApiPort = api, ProbePorts = probes, ApiSecret = "s3", Global = true, LocalDns = "127.0.0.1" };
                string dir = CoreTests.TempDir(), cfg = Path.Combine(dir, "config.json");
                File.WriteAllText(cfg, Json.Stringify(ConfigBuilder.Build(o), true));

                var core = new CoreRunner();
                var exits = new List<string>();
                core.Exited += r => exits.Add(r);
                core.Start(cfg, dir);
                var clash = new ClashApi(api, "s3");
                try
                {
                    Assert.True(WaitFor(clash.Ready));
                    Assert.False(new ClashApi(api, "wrong").Ready());
                    Assert.True(await clash.Delay("live", 3000) > 0);
                    Assert.Equal(-1, await clash.Delay("dead", 3000));
                    Assert.Equal("auto", clash.Now("proxy"));
                    clash.Select("dead");
                    Assert.Equal("dead", clash.Now("proxy"));
                    Assert.ThrowsAny<WebException>(() => clash.Select("nobody"));
                    clash.Select("dead", "probe-1");
                    Assert.Equal("dead", clash.Now("probe-1"));
                    clash.Select("auto");
                    clash.RetestAuto();
                    Assert.Equal("live", clash.Now("auto"));

                    var req = (HttpWebRequest)WebRequest.Create(web.Url + "big");
                    req.Proxy = Net.Via(mixed);
                    using (var r = new StreamReader(req.GetResponse().GetResponseStream())) Assert.Equal(blob.Length, r.ReadToEnd().Length);
                    Assert.True(WaitFor(() => clash.Traffic().down >= blob.Length, 3000));
                    Assert.Contains("tcp server started", core.RecentLog);
                }
                finally { core.Stop(); }
                Assert.False(core.Running);
                Thread.Sleep(500);
                Assert.Empty(exits);

                // a killed core raises Exited
                core.Start(cfg, dir);
                Assert.True(WaitFor(clash.Ready));
                ((System.Diagnostics.Process)typeof(CoreRunner).GetField("proc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core)).Kill();
                Assert.True(WaitFor(() => exits.Count == 1, 5000));

                // a taken port: FATAL and exit
                var taken = new TcpListener(IPAddress.Loopback, mixed); taken.Start();
                try
                {
                    core.Start(cfg, dir);
                    Assert.True(WaitFor(() => exits.Count == 2, 10000));
                    Assert.Contains("FATAL", core.RecentLog);
                    Assert.Contains("address already in use", core.RecentLog);
                    Assert.True(core.ErrorCount > 0);
                }
                finally { taken.Stop(); core.Stop(); live.Stop(); }
            }
        }

        [Fact]
        public void SystemProxy_enables_restores_and_clears_a_dead_local_proxy()
        {
            const string path = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            using (var k = Registry.CurrentUser.CreateSubKey(path))
            {
                k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                k.SetValue("ProxyServer", "corp:8080");
                k.SetValue("AutoConfigURL", "http://corp/pac");
            }
            Assert.Equal("PAC http://corp/pac", SystemProxy.Describe());
            int port = Net.FindFreePort(22000);
            SystemProxy.Enable(port);
            Assert.True(SystemProxy.IsOurs(port));
            Assert.Equal("127.0.0.1:" + port, SystemProxy.Describe());
            SystemProxy.Restore(port);
            Assert.False(SystemProxy.IsOurs(port));
            using (var k = Registry.CurrentUser.OpenSubKey(path))
            {
                Assert.Equal(0, Convert.ToInt32(k.GetValue("ProxyEnable")));
                Assert.Equal("corp:8080", k.GetValue("ProxyServer"));
                Assert.Equal("http://corp/pac", k.GetValue("AutoConfigURL"));
            }

            using (var k = Registry.CurrentUser.CreateSubKey(path))
            {
                k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                k.SetValue("ProxyServer", "localhost:" + port);
                k.DeleteValue("AutoConfigURL", false);
            }
            Assert.True(SystemProxy.PointsToDeadLocal());
            SystemProxy.CleanupStale();
            Assert.False(SystemProxy.PointsToDeadLocal());
            Assert.Equal("", SystemProxy.Describe());
        }
    }
}
