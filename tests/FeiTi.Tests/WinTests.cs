using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FeiTi.Core;
using FeiTi.Win;
using Xunit;

namespace FeiTi.Tests
{
    public class WinTests
    {
        [Fact]
        public void SubService_reads_body_and_panel_headers_and_names_errors()
        {
            using (var web = new LocalHttp(ctx =>
            {
                if (ctx.Request.Url.AbsolutePath == "/missing") { LocalHttp.Send(ctx, 404, "no"); return; }
                // Used is expected to be upload plus download, 100 + 1900 = 2000.
                ctx.Response.Headers["subscription-userinfo"] = "upload=100; download=1900; total=10737418240; expire=1900000000";
                ctx.Response.Headers["profile-update-interval"] = "12";
                // Only the titled path sends profile-title, as base64 of UTF-8, which Fetch is
                // expected to decode into Name.
                if (ctx.Request.Url.AbsolutePath == "/titled") ctx.Response.Headers["profile-title"] = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("我的机场"));
                ctx.Response.Headers["content-disposition"] = "attachment; filename*=UTF-8''Air%20Port";
                LocalHttp.Send(ctx, 200, "trojan://p@h.com:443#A");
            }))
            {
                var r = SubService.Fetch(web.Url + "titled", 0);
                Assert.Equal("trojan://p@h.com:443#A", r.Content);
                Assert.Equal(("我的机场", 2000L, 10737418240L, 1900000000L, 12), (r.Name, r.Used, r.Total, r.Expire, r.IntervalHours));
                // With no profile-title, the name comes from the percent-decoded filename* of
                // content-disposition, so %20 becomes a space.
                Assert.Equal("Air Port", SubService.Fetch(web.Url + "plain", 0).Name);
                var ex = Assert.ThrowsAny<Exception>(() => SubService.Fetch(web.Url + "missing", 0));
                // The exception from a 404 must surface the status code through Net.Friendly.
                Assert.Contains("404", Net.Friendly(ex));
            }
            // 1610612736 is 1.5 × 1073741824, so units step by 1024; 512 stays below one step and
            // prints as bytes.
            Assert.Equal("1.5 GB", SubService.FormatBytes(1610612736));
            Assert.Equal("512 B", SubService.FormatBytes(512));
        }

        [Fact]
        public void NetCheck_picks_the_dns_that_answers_and_reads_the_clock()
        {
            // Bound but never read, so queries sent here get no reply and time out.
            var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var answering = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Echoes each query back with the QR flag set, which is enough to count as
                        // a reply from a working server.
                        IPEndPoint from = null;
                        var q = answering.Receive(ref from);
                        q[2] |= 0x80;   // QR: a response, RCODE 0
                        answering.Send(q, q.Length, from);
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            int s = ((IPEndPoint)silent.Client.LocalEndPoint).Port, a = ((IPEndPoint)answering.Client.LocalEndPoint).Port;
            try
            {
                NetCheck.ChinaDns = $"127.0.0.1:{s},127.0.0.1:{a}";
                // With the silent server listed first, the answering one must still be chosen,
                // with both flags true.
                Assert.Equal(($"127.0.0.1:{a}", true, true), NetCheck.PickChinaDns());
                NetCheck.ChinaDns = $"127.0.0.1:{s}";
                Assert.False(NetCheck.PickChinaDns().works);
            }
            finally { silent.Close(); answering.Close(); }

            // The Date header runs one hour ahead, so the offset should be about 3600 seconds; the
            // 3590–3610 range leaves room for the round trip.
            using (var web = new LocalHttp(ctx => { ctx.Response.Headers["Date"] = DateTime.UtcNow.AddHours(1).ToString("r"); LocalHttp.Send(ctx, 204, ""); }))
            {
                NetCheck.TimeUrl = web.Url;
                Assert.InRange(NetCheck.ClockOffsetSeconds().Value, 3590, 3610);
                // Port 1 on loopback refuses the connection, so the check passes only because it
                // moves on to the second URL.
                NetCheck.CheckUrls = "http://127.0.0.1:1/," + web.Url;
                Assert.True(NetCheck.InternetWorks());
            }
            NetCheck.CheckUrls = "http://127.0.0.1:1/";
            Assert.False(NetCheck.InternetWorks());
        }

        [Fact]
        public void Friendly_masks_secrets_and_shortens_core_errors()
        {
            // The input mixes a public IP with port, a UUID, a token query value, link userinfo
            // and an email, all of which must be masked; the loopback listen address must survive
            // unchanged.
            var m = Friendly.Mask("dial 203.0.113.9:443 uuid 11111111-2222-3333-4444-555555555555 https://a.com/sub?token=abc123&x=1 vless://sec@h.com:1 mail bob@x.org on 127.0.0.1:10808");
            Assert.DoesNotContain("203.0.113.9", m);
            Assert.DoesNotContain("555555555555", m);
            Assert.DoesNotContain("abc123", m);
            Assert.DoesNotContain("sec@", m);
            Assert.DoesNotContain("bob@", m);
            Assert.Contains("https://a.com/sub?token=***&x=1", m);
            Assert.Contains("127.0.0.1:10808", m);
            // Fixes the language so the localized timeout text compared below is deterministic.
            L.Set("en");
            Assert.Equal(L.T("err_timeout"), Friendly.Error("+0800 2026-01-01 10:00:00 ERROR [123 0ms] connection: dial tcp 1.2.3.4:443: i/o timeout"));
            // The FATAL prefix is stripped, and the email in the remaining message is masked on
            // both sides of the @.
            Assert.Equal("start service: something odd at ***@***", Friendly.Error("FATAL[0000] start service: something odd at a@b.com"));
        }

        /// <summary>
        /// Lower-case hex SHA-256 without dashes, the form the update manifest carries.
        /// </summary>
        internal static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        [Fact]
        public void Updater_checks_downloads_applies_and_refreshes_rules()
        {
            Settings.Dir = CoreTests.TempDir();
            var zipMs = new MemoryStream();
            // The zip entry carries a folder prefix, so Apply is expected to write under that
            // subfolder of Program.AppDir.
            using (var z = new ZipArchive(zipMs, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(z.CreateEntry("upd-test/hello.txt").Open())) w.Write("v2");
            var zip = zipMs.ToArray();
            var rule = Encoding.ASCII.GetBytes("rule-v2");
            string version = "9.0.0";
            using (var web = new LocalHttp(ctx =>
            {
                var p = ctx.Request.Url.AbsolutePath;
                if (p == "/pkg.zip") { ctx.Response.ContentLength64 = zip.Length; ctx.Response.OutputStream.Write(zip, 0, zip.Length); return; }
                if (p == "/geo.srs") { ctx.Response.OutputStream.Write(rule, 0, rule.Length); return; }
                var pkg = "{\"url\":\"" + "http://127.0.0.1:" + ctx.Request.Url.Port + "/pkg.zip\",\"sha256\":\"" + Sha(zip) + "\"}";
                // The manifest is rebuilt on every request from the captured version variable, so
                // changing version later changes what Check sees.
                LocalHttp.Send(ctx, 200, "{\"version\":\"" + version + "\",\"notes\":\"n\",\"packages\":{\"" + Updater.PackageKey + "\":" + pkg + "},"
                    + "\"rules\":{\"geosite-cn.srs\":{\"url\":\"http://127.0.0.1:" + ctx.Request.Url.Port + "/geo.srs\",\"sha256\":\"" + Sha(rule) + "\"}}}");
            }))
            {
                Updater.UpdateUrl = web.Url + "update.json";
                var info = Updater.Check(0);
                Assert.True(info.IsNewer);
                Assert.Equal("n", info.Notes);
                var pcts = new List<int>();
                string file = Updater.Download(info, 0, pcts.Add);
                // The progress callback must end at 100 after the whole download.
                Assert.Equal(100, pcts.Last());
                string dest = Path.Combine(Program.AppDir, "upd-test", "hello.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.WriteAllText(dest, "v1");
                // Apply overwrites the existing file and is expected to keep the previous copy
                // beside it with a .old suffix.
                Updater.Apply(file);
                Assert.Equal("v2", File.ReadAllText(dest));
                Assert.Equal("v1", File.ReadAllText(dest + ".old"));
                Directory.Delete(Path.GetDirectoryName(dest), true);

                // A hash of all zeros cannot match the zip, so Download must reject the file.
                info.Sha256 = new string('0', 64);
                Assert.ThrowsAny<Exception>(() => Updater.Download(info, 0, p => { }));

                // The first call installs the rule file and returns true; the second finds the
                // same content and returns false.
                Assert.True(Updater.UpdateRules(info, 0));
                Assert.Equal("rule-v2", File.ReadAllText(Program.RulePath("geosite-cn.srs")));
                Assert.False(Updater.UpdateRules(info, 0));

                // Matching the running version means no update is offered.
                version = Program.Version;
                Assert.False(Updater.Check(0).IsNewer);
            }
        }

        [Fact]
        public void DesktopShortcut_writes_a_shell_link()
        {
            string lnk = Path.Combine(CoreTests.TempDir(), "FeiTi.lnk");
            Assert.True(DesktopShortcut.Create(lnk, @"C:\Apps\FeiTi\FeiTi.exe", "FeiTi"));
            var b = File.ReadAllBytes(lnk);
            // A shell link starts with a 0x4C header size and the shell link class ID.
            Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
            // The test reads LinkInfo straight after the 0x4C header, so it expects no ID list.
            // Offset 16 inside LinkInfo holds the offset of the null-terminated ANSI local base
            // path.
            int info = 0x4C, basePath = info + BitConverter.ToInt32(b, info + 16);
            Assert.Equal(@"C:\Apps\FeiTi\FeiTi.exe", Encoding.Default.GetString(b, basePath, Array.IndexOf(b, (byte)0, basePath) - basePath));
            // The first LinkInfo field is its size, so the UTF-16 string data that follows it must
            // contain the name.
            Assert.Contains("FeiTi", Encoding.Unicode.GetString(b, info + BitConverter.ToInt32(b, info), b.Length - info - BitConverter.ToInt32(b, info)));
            // A path with a null character cannot be written, and Create reports that with false
            // rather than throwing.
            Assert.False(DesktopShortcut.Create("\0bad", "x", "y"));
        }

        [Fact]
        public void Unlock_checks_services_and_speed_through_the_probe_port()
        {
            Settings.Dir = CoreTests.TempDir();
            var node = new TcpListener(IPAddress.Loopback, 0); node.Start();
            // 3 << 20 is 3 MiB of payload, large enough for SpeedTest to measure.
            var blob = new byte[3 << 20];
            // Captured by the handler, so the Netflix status can be switched mid-test.
            int netflix = 404;
            using (var web = new LocalHttp(ctx =>
            {
                switch (ctx.Request.Url.AbsolutePath)
                {
                    case "/trace": LocalHttp.Send(ctx, 200, "ip=203.0.113.1\nloc=JP\n"); break;
                    case "/openai": LocalHttp.Send(ctx, 200, "{}"); break;
                    case "/yt": LocalHttp.Send(ctx, 200, "YouTube Premium is not available in your country."); break;
                    case "/nf": LocalHttp.Send(ctx, netflix, ""); break;
                    case "/big": ctx.Response.ContentLength64 = blob.Length; ctx.Response.OutputStream.Write(blob, 0, blob.Length); break;
                }
            }))
            {
                Unlock.TraceUrl = web.Url + "trace"; Unlock.OpenAIUrl = web.Url + "openai"; Unlock.YouTubeUrl = web.Url + "yt";
                Unlock.NetflixUrl = web.Url + "nf"; Unlock.SpeedUrl = web.Url + "big";
                var nodes = LinkParser.ParseContent("trojan://p@127.0.0.1:" + ((IPEndPoint)node.LocalEndpoint).Port + "#n1").Nodes;
                nodes[0].SubId = "s";
                using (var core = new TestCore(nodes))
                {
                    // Result order is OpenAI, YouTube, Netflix: a 200 body counts as Yes, the
                    // not-available text as No, and a Netflix 404 as Partial. The node must then
                    // be selected on the probe-2 group.
                    var (region, results) = Unlock.CheckNode(core.Api, 2, core.Probes[2], nodes[0]);
                    Assert.Equal("JP", region);
                    Assert.Equal(new[] { Unlock.Level.Yes, Unlock.Level.No, Unlock.Level.Partial }, results.Select(r => r.Level).ToArray());
                    Assert.Equal("n1", core.Api.Now("probe-2"));
                    var st = NodeStats.Get("s/n1");
                    // Stats are keyed by subscription id and node name; only the Yes result counts
                    // toward the 1 of 3.
                    Assert.Equal(("JP", 1, 3), (st.Region, st.UnlockOk, st.UnlockTotal));
                    Assert.Equal("Netflix|1|" + L.T("ul_originals"), st.UnlockDetail.Split('\n')[2]);
                    netflix = 403;
                    var nf = Unlock.CheckNode(core.Api, 0, core.Probes[0], nodes[0]).results[2];
                    // A 403 from Netflix is expected to turn that result into No.
                    Assert.True(nf.Level == Unlock.Level.No, nf.Text);

                    Assert.True(Unlock.SpeedTest(core.Api, 1, core.Probes[1], nodes[0], CancellationToken.None, out string why) > 0);
                    Unlock.SpeedUrl = "http://127.0.0.1:1/none";
                    // An unreachable speed URL gives 0 and a non-empty reason through the out
                    // parameter.
                    Assert.Equal(0, Unlock.SpeedTest(core.Api, 1, core.Probes[1], nodes[0], CancellationToken.None, out why));
                    Assert.NotEqual("", why);
                    // A tag that is not in the probe group yields null results instead of an
                    // exception.
                    Assert.Null(Unlock.CheckNode(core.Api, 0, core.Probes[0], new Node { Name = "x", Tag = "not-a-member" }).results);
                    Assert.Equal(L.T("ul_unknown"), Unlock.CountryName(""));
                }
            }
            node.Stop();
        }
    }
}
