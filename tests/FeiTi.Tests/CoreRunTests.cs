/*
 * Runs the core against a local HTTP server and a loopback listener, drives it through its control
 * API and mixed proxy, and checks how the current-user Internet Settings proxy values are taken
 * over and given back. The first test opens one live loopback port and takes a second port from
 * LocalHttp.DeadPort, builds a TestCore from two trojan links aimed at them, and uses core.Api for
 * delay, selection and traffic checks. After Dispose it starts the runner again while the mixed
 * port is held, to see the core fail and report one exit. The second test writes registry values
 * directly and walks SystemProxy through Describe, Enable, IsOurs, Restore, PointsToDeadLocal and
 * CleanupStale.
 */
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
        /// <summary>
        /// Polls f every 100 ms for about ms milliseconds, then calls it once more after the loop,
        /// so a condition that turns true during the last sleep is still seen. For ms = 3000 that
        /// is 30 polls plus one; with ms below 100 the loop never runs and only the final call
        /// decides.
        /// </summary>
        public static bool WaitFor(Func<bool> f, int ms = 15000)
        {
            for (int i = 0; i < ms / 100; i++) { if (f()) return true; Thread.Sleep(100); }
            return f();
        }

        [Fact]
        public async System.Threading.Tasks.Task Stand_in_core_runs_the_config_and_answers_the_api()
        {
            // Port 0 lets the OS pick a free port; keeping this listener open is what separates
            // the live node from the dead one in the delay checks below.
            var live = new TcpListener(IPAddress.Loopback, 0); live.Start();
            int livePort = ((IPEndPoint)live.LocalEndpoint).Port, deadPort = LocalHttp.DeadPort();
            // 200000 characters give the traffic check below a known lower bound for downloaded
            // bytes.
            var blob = new string('x', 200000);
            // Only /big gets the blob with status 200; every other path, including the gen204 test
            // URL, gets an empty 204.
            using (var web = new LocalHttp(ctx => LocalHttp.Send(ctx, ctx.Request.Url.AbsolutePath == "/big" ? 200 : 204, ctx.Request.Url.AbsolutePath == "/big" ? blob : "")))
            {
                // Set before the core is built, because the auto group's probe URL is read from
                // ConfigBuilder.TestUrl.
                ConfigBuilder.TestUrl = web.Url + "gen204";
                var core = new TestCore(LinkParser.ParseContent($"trojan://p@127.0.0.1:{livePort}#live\ntrojan://p@127.0.0.1:{deadPort}#dead").Nodes);
                var exits = new List<string>();
                // Collects exit reports; neither the normal run nor Dispose should add one, so any
                // entry before the port clash means an unplanned exit.
                core.Runner.Exited += r => exits.Add(r);
                var clash = core.Api;
                try
                {
                    // A client built with the wrong secret must not be reported ready.
                    Assert.False(new ClashApi(core.ApiPort, "wrong").Ready());
                    Assert.True(await clash.Delay("live", 3000) > 0);
                    // An unreachable node yields -1 rather than an exception.
                    Assert.Equal(-1, await clash.Delay("dead", 3000));
                    Assert.Equal("auto", clash.Now("proxy"));
                    clash.Select("dead");
                    Assert.Equal("dead", clash.Now("proxy"));
                    // Selecting a name the group does not hold makes the API call fail with a
                    // WebException.
                    Assert.ThrowsAny<WebException>(() => clash.Select("nobody"));
                    // The second argument names the group, so probe-1 is switched separately from
                    // proxy.
                    clash.Select("dead", "probe-1");
                    Assert.Equal("dead", clash.Now("probe-1"));
                    clash.Select("auto");
                    // After a retest, auto must settle on live, the only node that answers.
                    clash.RetestAuto();
                    Assert.Equal("live", clash.Now("auto"));

                    var req = (HttpWebRequest)WebRequest.Create(web.Url + "big");
                    // Sends the request through the core's mixed inbound so the download is
                    // counted in the core's traffic totals.
                    req.Proxy = Net.Via(core.Mixed);
                    using (var r = new StreamReader(req.GetResponse().GetResponseStream())) Assert.Equal(blob.Length, r.ReadToEnd().Length);
                    // Polled because the counter may lag the finished response; down must reach at
                    // least the blob's 200000 characters.
                    Assert.True(WaitFor(() => clash.Traffic().down >= blob.Length, 3000));
                }
                finally { core.Dispose(); }
                Assert.False(core.Runner.Running);
                // Gives a late Exited event half a second to arrive before asserting that Dispose
                // raised none.
                Thread.Sleep(500);
                Assert.Empty(exits);

                // a taken port: FATAL and exit
                var taken = new TcpListener(IPAddress.Loopback, core.Mixed); taken.Start();
                try
                {
                    // Reuses the same config while another listener holds its mixed port, so the
                    // core must stop with exactly one exit, the bind error in RecentLog and a
                    // positive ErrorCount.
                    core.Runner.Start(core.Config, Path.GetDirectoryName(core.Config));
                    Assert.True(WaitFor(() => exits.Count == 1, 10000));
                    Assert.Contains("FATAL[0000] start service: start inbound/mixed[mixed-in]: listen tcp 127.0.0.1:" + core.Mixed + ": bind: address already in use", core.Runner.RecentLog);
                    Assert.True(core.Runner.ErrorCount > 0);
                }
                finally { taken.Stop(); core.Dispose(); live.Stop(); }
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
            // With ProxyEnable 0 and an AutoConfigURL set, Describe reports the PAC address.
            Assert.Equal("PAC http://corp/pac", SystemProxy.Describe());
            int port = Net.FindFreePort(22000);
            SystemProxy.Enable(port);
            Assert.True(SystemProxy.IsOurs(port));
            Assert.Equal("127.0.0.1:" + port, SystemProxy.Describe());
            // Restore must bring back all three earlier values, including the disabled flag and
            // the PAC URL.
            SystemProxy.Restore(port);
            Assert.False(SystemProxy.IsOurs(port));
            using (var k = Registry.CurrentUser.OpenSubKey(path))
            {
                Assert.Equal(0, Convert.ToInt32(k.GetValue("ProxyEnable")));
                Assert.Equal("corp:8080", k.GetValue("ProxyServer"));
                Assert.Equal("http://corp/pac", k.GetValue("AutoConfigURL"));
            }

            // Leaves behind an enabled proxy on localhost at the now free port with no PAC, which
            // PointsToDeadLocal detects.
            using (var k = Registry.CurrentUser.CreateSubKey(path))
            {
                k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                k.SetValue("ProxyServer", "localhost:" + port);
                k.DeleteValue("AutoConfigURL", false);
            }
            Assert.True(SystemProxy.PointsToDeadLocal());
            // After cleanup no proxy is pointed at the dead port and Describe yields an empty
            // string.
            SystemProxy.CleanupStale();
            Assert.False(SystemProxy.PointsToDeadLocal());
            Assert.Equal("", SystemProxy.Describe());
        }
    }
}
