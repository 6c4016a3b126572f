/*
 * End-to-end tests that drive MainForm and its dialogs on the UI thread through the Ui and Jobs
 * helpers, against a local web server at Jobs.Web that serves subscription bodies, test URLs and
 * update files. Controls are reached by private field name or by type and text, clicks go through
 * Jobs.Click or PerformClick, and Ui.Until polls for the expected state because most actions
 * finish on background work. Results are read from the forms, from Settings.Load and NodeStats on
 * disk, from the core's control API and config text, and from current-user registry values. The
 * three classes group main-window flows, dialog flows and lifecycle flows such as updating, the
 * shortcut, the watchdog and the tray.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using FeiTi.Core;
using FeiTi.UI;
using FeiTi.Win;
using Xunit;

namespace FeiTi.Tests
{
    /// <summary>One test a job, driving the main window as a user does.</summary>
    public class JobTests
    {
        /// <summary>
        /// Reads the private txtSub field; together with Summary this is how each add step enters
        /// text and reads the outcome.
        /// </summary>
        static PasteBox Box(MainForm m) => Jobs.Field<PasteBox>(m, "txtSub");
        /// <summary>
        /// Read through Ui.Do so the label is touched only on the UI thread.
        /// </summary>
        static string Summary(MainForm m) => Ui.Do(() => Jobs.Field<Label>(m, "lblSubSummary").Text);

        static void Add(MainForm m, string text)
        {
            Ui.Do(() => Box(m).Text = text);
            Jobs.Click(Jobs.Field<FlatBtn>(m, "btnAdd"));
            // The add counts as finished once the button is enabled again and the summary no
            // longer starts with Fetching.
            Assert.True(Ui.Until(() => Jobs.Field<FlatBtn>(m, "btnAdd").Enabled && !Summary(m).StartsWith("Fetching")));
        }

        [Fact]
        public void Add_a_subscription_url()
        {
            // The server's sub path returns Jobs.Links, which the checks below expect to hold
            // three nodes.
            Jobs.SubBody = Jobs.Links;
            var m = Ui.Main();
            try
            {
                Add(m, Jobs.Web.Url + "sub");
                Assert.True(Ui.Until(() => m.S.Subs.Count == 1));
                var sub = m.S.Subs[0];
                Assert.Equal((3, 10737418240L, "127.0.0.1"), (sub.Count, sub.Total, sub.Name));
                Assert.True(File.Exists(Settings.SubFile(sub.Id)));
                Assert.Equal(3, m.Nodes.Count);
                // Polled because the summary text may be filled in after the node count.
                Assert.True(Ui.Until(() => Summary(m).StartsWith("3 nodes · Left 9 GB · Expires")), Summary(m));
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Add_pasted_links_and_a_base64_block()
        {
            var m = Ui.Main();
            try
            {
                var lines = Jobs.Links.Split('\n');
                // Two links joined by a space must be split into two nodes.
                Add(m, lines[0] + " " + lines[1]);
                Assert.Equal("Added 2 nodes", Summary(m));
                // A base64 block holding the third link joins the same manual subscription, which
                // now counts 3, rather than creating a second one.
                Add(m, Convert.ToBase64String(Encoding.UTF8.GetBytes(lines[2])));
                Assert.Equal(3, m.S.Subs.Single().Count);
                Assert.Equal(new[] { "A", "B", "Dead" }, m.Nodes.Select(n => n.Name));
                Add(m, "hello there");
                // Text without any link shows the sub_bad message.
                Assert.Equal(L.T("sub_bad"), Summary(m));
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Connect_and_disconnect_with_the_big_button()
        {
            var m = Jobs.Main();
            try
            {
                // Connecting starts the core, writes the mixed port into the config, takes the
                // system proxy and saves WasConnected; the second click on the same button undoes
                // all four.
                Jobs.Click(Jobs.Field<BigButton>(m, "big"));
                Assert.True(Ui.Until(() => m.State == ConnState.On && Jobs.Status(m) == L.T("st_on")), Jobs.Status(m));
                Assert.True(m.Core.Running);
                Assert.Contains("\"listen_port\": " + m.MixedPort, Jobs.Config(m));
                Assert.True(SystemProxy.IsOurs(m.MixedPort));
                Assert.True(Settings.Load().WasConnected);
                Jobs.Click(Jobs.Field<BigButton>(m, "big"));
                Assert.True(Ui.Until(() => m.State == ConnState.Off));
                Assert.False(m.Core.Running);
                Assert.False(SystemProxy.IsOurs(m.MixedPort));
                Assert.False(Settings.Load().WasConnected);
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Global_mode_changes_the_rules_and_restarts_the_core()
        {
            var m = Jobs.Connected();
            try
            {
                Assert.Contains("geosite-cn", Jobs.Config(m));
                var seg = Jobs.Field<Segmented>(m, "seg");
                // Clicks 5 px inside the right edge, landing on the last segment, which is global
                // mode.
                Ui.Raise(seg, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, Ui.Do(() => seg.Width) - 5, 5, 0));
                // The restart shows as state On again with a config that no longer names
                // geosite-cn.
                Assert.True(Ui.Until(() => m.S.Global && m.State == ConnState.On && !Jobs.Config(m).Contains("geosite-cn")));
                Assert.True(m.Core.Running);
                Assert.Equal(L.T("mode_global_tip"), Ui.Do(() => Jobs.Field<Label>(m, "lblModeHint").Text));
            }
            finally { Ui.Close(m); }
        }

        static ListView List(Form f) => Ui.Control<ListView>(f);

        [Fact]
        public void Choose_a_node_then_auto_through_the_api()
        {
            var m = Jobs.Connected();
            try
            {
                var f = Jobs.OpenNodes(m);
                Jobs.Select(f, "B");
                // Choosing B and Use closes the dialog, switches the proxy group through the API
                // and stores a key ending in /B.
                Jobs.Click(Ui.Control<FlatBtn>(f, b => b.Text == "Use"));
                Assert.True(Ui.Until(() => f.IsDisposed || !f.Visible));
                Assert.Equal("B", m.Api.Now("proxy"));
                Assert.EndsWith("/B", m.S.SelectedKey);
                f = Jobs.OpenNodes(m);
                Jobs.Select(f, L.T("node_auto"));
                Jobs.Click(Ui.Control<FlatBtn>(f, b => b.Text == "Use"));
                Assert.True(Ui.Until(() => m.Api.Now("proxy") == "auto"));
                // Choosing auto leaves SelectedKey empty.
                Assert.Equal("", m.S.SelectedKey);
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Delay_test_all_while_off_and_one_while_on()
        {
            var m = Jobs.Main();
            try
            {
                var f = Jobs.OpenNodes(m);
                // Menu item 1 tests all nodes, which works while disconnected.
                Jobs.Pick(Jobs.Menu(Ui.Control<FlatBtn>(f, b => b.Text.StartsWith("Delay"))), 1);
                Assert.True(Ui.Until(() => Ui.Control<Label>(f, l => l.Text.StartsWith("Delay done")) != null));
                var keys = m.Nodes.ToDictionary(n => n.Name, n => n.Key);
                Assert.True(NodeStats.Get(keys["A"]).DelayMs > 0);
                Assert.Equal(-1, NodeStats.Get(keys["Dead"]).DelayMs);
                Assert.Equal("Dead", Ui.Do(() => List(f).Items[3].Text));
                Ui.Do(() => f.Close());
                // Closing the dialog has written node-stats.json, which must include the dead
                // node's key.
                Assert.Contains(keys["Dead"], File.ReadAllText(Path.Combine(Settings.Dir, "node-stats.json")));

                // B's delay is reset to 0 so that a later positive value proves the single-node
                // test, menu item 0, ran while connected.
                NodeStats.Get(keys["B"]).DelayMs = 0;
                Ui.Await(() => m.Connect());
                f = Jobs.OpenNodes(m);
                Jobs.Select(f, "B");
                Jobs.Pick(Jobs.Menu(Ui.Control<FlatBtn>(f, b => b.Text.StartsWith("Delay"))), 0);
                Assert.True(Ui.Until(() => NodeStats.Get(keys["B"]).DelayMs > 0));
                Ui.Do(() => f.Close());
            }
            finally { Ui.Close(m); }
        }
    }

    public class DialogJobTests
    {
        /// <summary>
        /// Waits up to 60 s for a label starting with the action name followed by done.
        /// </summary>
        static bool Done(Form f, string action) => Ui.Until(() => Ui.Control<Label>(f, l => l.Text.StartsWith(action + " done")) != null, 60000);

        [Fact]
        public void Speed_test_all_nodes()
        {
            var m = Jobs.Connected();
            try
            {
                var f = Jobs.OpenNodes(m);
                // Menu item 1 runs the speed test on every node; row 1's third column must then
                // show an Mbps value.
                Jobs.Pick(Jobs.Menu(Ui.Control<FlatBtn>(f, b => b.Text.StartsWith("Speed"))), 1);
                Assert.True(Done(f, "Speed"));
                Assert.True(NodeStats.Get(m.Nodes[0].Key).SpeedMbps > 0);
                Assert.Contains("Mbps", Ui.Do(() => Ui.Control<ListView>(f).Items[1].SubItems[2].Text));
                Ui.Do(() => f.Close());
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Unlock_one_node_then_all()
        {
            var m = Jobs.Connected();
            try
            {
                var f = Jobs.OpenNodes(m);
                Jobs.Select(f, "A");
                // Menu item 0 checks only the selected node in an UnlockForm; Saved turns true
                // once its results are stored, expected here as region SG with 2 of 3 checks
                // passing.
                Jobs.Pick(Jobs.Menu(Ui.Control<FlatBtn>(f, b => b.Text.StartsWith("Unlock"))), 0);
                var u = Ui.Find<UnlockForm>();
                Assert.True(Ui.Until(() => u.Saved, 30000));
                Assert.Contains(Unlock.CountryName("SG"), Ui.Control<Label>(u, l => l.Text.StartsWith("Node: A")).Text);
                Ui.Do(() => u.Close());
                Assert.Equal(("SG", 2, 3), (NodeStats.Get(m.Nodes[0].Key).Region, NodeStats.Get(m.Nodes[0].Key).UnlockOk, NodeStats.Get(m.Nodes[0].Key).UnlockTotal));
                Jobs.Pick(Jobs.Menu(Ui.Control<FlatBtn>(f, b => b.Text.StartsWith("Unlock"))), 1);
                Assert.True(Done(f, "Unlock"));
                // After the run on all nodes, every node has three checks recorded.
                Assert.All(m.Nodes, n => Assert.Equal(3, NodeStats.Get(n.Key).UnlockTotal));
                // the sites stop answering: every cell shows the failure, not "Checking…" or the old result
                Unlock.TraceUrl = "http://127.0.0.1:1/none";
                // With TraceUrl on a closed port, every node row (items whose Tag is not an empty
                // string) must end with speed_fail in red.
                Jobs.Pick(Jobs.Menu(Ui.Control<FlatBtn>(f, b => b.Text.StartsWith("Unlock"))), 1);
                Assert.True(Ui.Until(() => Ui.Control<ListView>(f).Items.Cast<ListViewItem>().Where(i => i.Tag as string != "")
                    .All(i => i.SubItems[3].Text == L.T("speed_fail") && i.SubItems[3].ForeColor == Theme.Red)));
                Ui.Do(() => f.Close());
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Subscriptions_refresh_use_delete_and_background()
        {
            Jobs.SubBody = Jobs.Links;
            var m = Ui.Main(s =>
            {
                s.Subs.Add(new Subscription { Url = Jobs.Web.Url + "sub", Name = "one" });
                s.Subs.Add(new Subscription { Url = Jobs.Web.Url + "sub?2", Name = "two", IntervalHours = 6, UpdatedAt = 1 });
            });
            try
            {
                // Refresh fetches both subscriptions, and the first becomes active.
                Jobs.Click(Jobs.Field<LinkLabel>(m, "lnkRefresh"));
                Assert.True(Ui.Until(() => m.S.Subs.All(x => x.Count == 3)));
                Assert.Equal(m.S.Subs[0].Id, m.S.ActiveSubId);

                Jobs.Click(Jobs.Field<LinkLabel>(m, "lnkManage"));
                var f = Ui.Find<SubsForm>();
                // The server now returns a single link, so refreshing the active sub leaves one
                // node.
                Jobs.SubBody = Jobs.Links.Split('\n')[0];
                Jobs.Click(Ui.Control<FlatBtn>(f, b => b.Text == "Refresh"));
                Assert.True(Ui.Until(() => m.Nodes.Count == 1));
                Ui.Do(() => Ui.Control<ListView>(f).Items[1].Selected = true);
                Jobs.Click(Ui.Control<FlatBtn>(f, b => b.Text == "Use this one"));
                Assert.True(Ui.Until(() => m.S.ActiveSubId == m.S.Subs[1].Id));
                Ui.Do(() => Ui.Control<ListView>(f).Items[0].Selected = true);
                Jobs.Click(Ui.Control<FlatBtn>(f, b => b.Text == "Delete"));
                // Confirms the delete prompt; the subscription disappears from the settings and
                // from the list.
                Jobs.Answer("OK");
                Assert.True(Ui.Until(() => m.S.Subs.Count == 1 && Ui.Control<ListView>(f).Items.Count == 1));
                Ui.Do(() => f.Close());

                // the main window's combo, then the hourly background refresh of a due subscription
                var two = new Subscription { Url = Jobs.Web.Url + "sub?3", IntervalHours = 1, UpdatedAt = Settings.Now - 7200 };
                // UpdateView fills the combo with the new sub before index 1 is chosen, which
                // makes it active.
                Ui.Do(() => { m.S.Subs.Add(two); m.UpdateView(); Jobs.Field<ComboBox>(m, "cbSub").SelectedIndex = 1; });
                Assert.True(Ui.Until(() => m.S.ActiveSubId == two.Id));
                // Recording a check just now does not stop this sub: with a one-hour interval and
                // UpdatedAt two hours back it is due, so the hourly tick refreshes it to one node.
                m.S.LastUpdateCheck = Settings.Now;
                Jobs.Tick(m, "hourly");
                Assert.True(Ui.Until(() => two.Count == 1 && m.Nodes.Count == 1));
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Settings_autostart_auto_switch_and_language()
        {
            var m = Jobs.Main();
            try
            {
                var f = Jobs.OpenSettings(m);
                var toggles = Ui.Do(() => f.Controls.OfType<Toggle>().ToList());
                // Toggles are taken by order: index 1 controls autostart and index 2 auto switch,
                // as the registry and settings checks show.
                Jobs.Click(toggles[1]);
                const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
                // Autostart writes a FeiTi Run value ending with the quoted exe path and
                // --autostart --connect; the second click removes it.
                Assert.True(Ui.Until(() => (Registry.CurrentUser.OpenSubKey(run)?.GetValue("FeiTi") as string ?? "").EndsWith("FeiTi.exe\" --autostart --connect")));
                Jobs.Click(toggles[1]);
                Assert.True(Ui.Until(() => Registry.CurrentUser.OpenSubKey(run)?.GetValue("FeiTi") == null));
                Jobs.Click(toggles[2]);
                Assert.True(Ui.Until(() => !Settings.Load().AutoSwitch));
                // Combo index 1 switches to Chinese, changing the window title and saving Lang zh.
                Ui.Do(() => Ui.Control<ComboBox>(f).SelectedIndex = 1);
                Assert.True(Ui.Until(() => m.Text.StartsWith("飞梯")));
                Assert.Equal("zh", Settings.Load().Lang);
            }
            finally { L.Set("en"); Ui.Close(m); }
        }

        [Fact]
        public void Bypass_entries_are_saved_and_reconnect()
        {
            var m = Jobs.Connected();
            try
            {
                var s = Jobs.OpenSettings(m);
                Jobs.Click(Ui.Control<FlatBtn>(s, b => b.Text == "Manage…"));
                var f = Ui.Find<BypassForm>();
                var input = Ui.Control<TextBox>(f);
                Ui.Do(() => { input.Text = "not a host"; Ui.Control<FlatBtn>(f, b => b.Text == "Add").PerformClick(); });
                // Invalid input shows bp_bad in red.
                Assert.Equal(L.T("bp_bad"), Ui.Control<Label>(f, l => l.ForeColor == Theme.Red).Text);
                Ui.Do(() => { input.Text = "https://www.example.com/x"; Ui.Control<FlatBtn>(f, b => b.Text == "Add").PerformClick(); });
                Ui.Do(() => { input.Text = "qq.exe"; Ui.Control<FlatBtn>(f, b => b.Text == "Add").PerformClick(); });
                // Removes the entry at index 1, the qq.exe app, leaving only the domain in the
                // saved settings.
                Ui.Do(() => { Ui.Control<ListBox>(f).SelectedIndex = 1; Ui.Control<FlatBtn>(f, b => b.Text == "Remove").PerformClick(); });
                Assert.Equal(new[] { "domain:example.com" }, Settings.Load().Bypass);
                int core = Jobs.Config(m).Length;
                Ui.Do(() => f.Close());
                // Closing the bypass dialog leads to a reconnect whose config contains a
                // domain_suffix rule.
                Assert.True(Ui.Until(() => m.State == ConnState.On && Jobs.Config(m).Contains("\"domain_suffix\"")));
                Assert.True(Ui.Until(() => Ui.Control<Label>(s, l => l.Text.Contains("1 entries")) != null));
                Ui.Do(() => s.Close());
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Diagnostics_rows_and_masked_report()
        {
            const string path = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            // An enabled foreign proxy makes the diagnostics proxy row report another proxy with
            // its address masked.
            using (var k = Registry.CurrentUser.CreateSubKey(path)) { k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord); k.SetValue("ProxyServer", "10.1.2.3:8080"); }
            var m = Jobs.Main();
            try
            {
                Jobs.Click(Jobs.Field<LinkLabel>(m, "lnkDiag"));
                var f = Ui.Find<DiagForm>();
                var copy = Ui.Control<FlatBtn>(f, b => b.Text.StartsWith("Copy"));
                Assert.True(Ui.Until(() => copy.Enabled, 30000));
                var rows = Ui.Do(() => Ui.Get<System.Collections.Generic.List<(int Level, string Text)>>(f, "results").ToList());
                Assert.Equal(new[] { L.T("diag_net_ok"), L.T("diag_time_ok"), L.T("diag_dns_ok"), L.T("diag_proxy_other", "10.*.*.*:8080"), L.T("diag_sub_ok", L.T("sub_manual")), L.T("diag_nodes_ok", 2, 3) }, rows.Select(r => r.Text));
                Assert.Equal(L.T("diag_ok_all"), Ui.Control<Label>(f, l => l.Text == L.T("diag_ok_all"))?.Text);
                Jobs.Click(copy);
                Assert.True(Ui.Until(() => Clipboard.GetText().Contains("[OK]  ") || Clipboard.GetText().Contains("[OK] ")));
                // The copied report must not carry the raw proxy address.
                Assert.DoesNotContain("10.1.2.3", Ui.Do(() => Clipboard.GetText()));
                Ui.Do(() => f.Close());
            }
            finally
            {
                // Turns the foreign proxy off again whatever the test outcome.
                using (var k = Registry.CurrentUser.CreateSubKey(path)) k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                Ui.Close(m);
            }
        }

        [Fact]
        public void Log_window_shows_live_masked_lines()
        {
            var m = Jobs.Connected();
            try
            {
                var s = Jobs.OpenSettings(m);
                Jobs.Click(Ui.Control<FlatBtn>(s, b => b.Text == "Log"));
                var f = Ui.Find<LogForm>();
                var box = Ui.Control<TextBox>(f);
                // The log already holds the start line, then shows the connection made next
                // through the mixed port.
                Assert.Contains("sing-box started", Ui.Do(() => box.Text));
                var req = (HttpWebRequest)WebRequest.Create(Jobs.Web.Url + "204");
                req.Proxy = Net.Via(m.MixedPort);
                req.GetResponse().Close();
                Assert.True(Ui.Until(() => box.Text.Contains("inbound connection to 127.0.0.1:" + Jobs.Web.Port)));
                Ui.Do(() => f.Close());
                Ui.Do(() => s.Close());
            }
            finally { Ui.Close(m); }
        }
    }

    public class LifecycleJobTests
    {
        /// <summary>Mono processes started with FeiTi.exe and the given argument.</summary>
        static int[] Started(string arg) => Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(p => p.All(char.IsDigit))
            .Where(p => { try { var c = File.ReadAllText("/proc/" + p + "/cmdline"); return c.Contains("FeiTi.exe") && c.Contains(arg); } catch { return false; } })
            .Select(int.Parse).ToArray();

        [Fact]
        public void Update_check_download_apply_restart()
        {
            // Builds an update zip with one file under upd-job and a small rule file; the handler
            // below serves both and a manifest for version 9.9.9 with the SHA-256 of each.
            var zipMs = new MemoryStream();
            using (var z = new ZipArchive(zipMs, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(z.CreateEntry("upd-job/new.txt").Open())) w.Write("new");
            var zip = zipMs.ToArray();
            var rule = Encoding.ASCII.GetBytes("rules");
            // /pkg.zip and /geo.srs are written as raw bytes, and any other path gets the manifest
            // JSON.
            Jobs.Extra = ctx =>
            {
                string u = "http://127.0.0.1:" + Jobs.Web.Port;
                if (ctx.Request.Url.AbsolutePath == "/pkg.zip") ctx.Response.OutputStream.Write(zip, 0, zip.Length);
                else if (ctx.Request.Url.AbsolutePath == "/geo.srs") ctx.Response.OutputStream.Write(rule, 0, rule.Length);
                else LocalHttp.Send(ctx, 200, "{\"version\":\"9.9.9\",\"notes\":\"n\",\"packages\":{\"" + Updater.PackageKey + "\":{\"url\":\"" + u + "/pkg.zip\",\"sha256\":\"" + WinTests.Sha(zip) + "\"}},"
                    + "\"rules\":{\"geoip-cn.srs\":{\"url\":\"" + u + "/geo.srs\",\"sha256\":\"" + WinTests.Sha(rule) + "\"}}}");
            };
            var m = Jobs.Main();
            Updater.UpdateUrl = Jobs.Web.Url + "update.json";
            try
            {
                var s = Jobs.OpenSettings(m);
                Jobs.Click(Ui.Control<FlatBtn>(s, b => b.Text == "Check for updates"));
                Assert.True(Ui.Until(() => Ui.Control<Label>(s, l => l.Text == L.T("upd_avail", "9.9.9")) != null));
                // Checking for updates also downloads listed rule files into the rules folder of
                // Settings.Dir.
                Assert.Equal("rules", File.ReadAllText(Path.Combine(Settings.Dir, "rules", "geoip-cn.srs")));
                Ui.Do(() => s.Close());

                var btn = Jobs.Field<FlatBtn>(m, "btnUpdate");
                Assert.Equal(L.T("upd_avail", "9.9.9"), Ui.Do(() => btn.Text));
                Jobs.Click(btn);
                // Confirming the prompt applies the update: the zip is extracted into the app
                // directory, the core stops, and a new process started with --updated appears and
                // is killed here.
                Jobs.Answer("OK");
                Assert.True(Ui.Until(() => File.Exists(Path.Combine(Program.AppDir, "upd-job", "new.txt")), 30000));
                Assert.Equal("new", File.ReadAllText(Path.Combine(Program.AppDir, "upd-job", "new.txt")));
                Assert.True(Ui.Until(() => !m.Core.Running));
                int[] child = null;
                Assert.True(Ui.Until(() => (child = Started("--updated")).Length > 0, 10000));
                foreach (var p in child) Process.GetProcessById(p).Kill();
            }
            finally
            {
                Jobs.Extra = null;
                // Points the update URL at a closed port so later tests reach no manifest.
                Updater.UpdateUrl = "http://127.0.0.1:1/";
                try { Directory.Delete(Path.Combine(Program.AppDir, "upd-job"), true); } catch { }
                Ui.Close(m);
            }
        }

        [Fact]
        public void Desktop_shortcut_offered_once()
        {
            var desk = CoreTests.TempDir();
            // The shortcut is placed in XDG_DESKTOP_DIR, set here to a temp directory.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
            var m = Jobs.Main(s => s.ShortcutAsked = false);
            Ui.Later(() => m.Show());
            try
            {
                // Answers Yes to the shortcut offer shown when the window opens.
                Jobs.Answer("Yes");
                string lnk = Path.Combine(desk, "FeiTi.lnk");
                Assert.True(Ui.Until(() => File.Exists(lnk)));
                Assert.Equal(lnk, Settings.Load().ShortcutPath);
                Assert.True(Settings.Load().ShortcutAsked);
                File.Delete(lnk);
                // A second window loaded with ShortcutAsked true must show no message box for 4 s
                // and must not recreate the deleted shortcut.
                var again = Ui.Do(() => { var f = new MainForm(Settings.Load()); f.Show(); return f; });
                Assert.False(Ui.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name.Contains("MessageBox")), 4000));
                Assert.False(File.Exists(lnk));
                Ui.Close(again);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null); Ui.Close(m); }
        }

        [Fact]
        public void Watchdog_switches_a_dead_line_reconnects_a_killed_core_and_retakes_the_proxy()
        {
            var m = Jobs.Connected();
            try
            {
                var dead = m.Nodes.First(n => n.Name == "Dead");
                m.Api.Select(dead.Tag);
                m.S.SelectedKey = dead.Key;
                // Up to 40 rounds of a failing proxied request and a timer tick, until the
                // watchdog reports that it switched lines.
                for (int i = 0; i < 40 && !Jobs.Status(m).StartsWith("Line dead, switched"); i++)
                {
                    // a failing connection makes the core log an ERROR, as a dead line does
                    var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Jobs.Dead + "/");
                    req.Proxy = Net.Via(m.MixedPort);
                    try { req.GetResponse().Close(); } catch { }
                    Jobs.Tick(m, "nowTimer");
                    System.Threading.Thread.Sleep(300);
                }
                Assert.StartsWith("Line dead, switched to", Jobs.Status(m));
                // Switching clears the selected key and moves the proxy group to auto.
                Assert.Equal(("", "auto"), (m.S.SelectedKey, m.Api.Now("proxy")));

                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings")) k.SetValue("ProxyServer", "127.0.0.1:1");
                // ProxyServer was changed elsewhere; 25 timer ticks let the watchdog notice and
                // set the system proxy back to the mixed port.
                for (int i = 0; i < 25; i++) Jobs.Tick(m, "nowTimer");
                Assert.True(Ui.Until(() => SystemProxy.IsOurs(m.MixedPort)));

                // Kills the process in the private proc field; recovery means state On with a
                // running core and a new process object.
                var field = typeof(FeiTi.Win.CoreRunner).GetField("proc", BindingFlags.NonPublic | BindingFlags.Instance);
                var proc = (Process)field.GetValue(m.Core);
                proc.Kill();
                Assert.True(Ui.Until(() => m.State == ConnState.On && m.Core.Running && field.GetValue(m.Core) != proc, 30000));
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Clipboard_offers_a_subscription_url()
        {
            var m = Ui.Main();
            try
            {
                string url = Jobs.Web.Url + "sub";
                Ui.Do(() => Clipboard.SetText(url));
                // Activating the window with a subscription URL on the clipboard fills the paste
                // box and shows sub_clip.
                Ui.Raise(m, "OnActivated", EventArgs.Empty);
                Assert.Equal(url, Ui.Do(() => Jobs.Field<PasteBox>(m, "txtSub").Text));
                Assert.Equal(L.T("sub_clip"), Ui.Do(() => Jobs.Field<Label>(m, "lblSubSummary").Text));
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Close_hides_to_the_tray_and_exit_restores_the_proxy()
        {
            var m = Jobs.Connected(show: true);
            try
            {
                // Closing only hides the window, keeps the core running and saves TrayHintShown;
                // the tray menu's last item, Exit, stops the core and restores the proxy.
                Ui.Do(() => m.Close());
                Assert.False(Ui.Do(() => m.Visible));
                Assert.True(m.Core.Running);
                Assert.True(Settings.Load().TrayHintShown);
                var exit = Ui.Do(() => Jobs.Field<NotifyIcon>(m, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Last());
                Assert.Equal("Exit", exit.Text);
                Ui.Later(() => exit.PerformClick());
                Assert.True(Ui.Until(() => !m.Core.Running && !SystemProxy.IsOurs(m.MixedPort)));
            }
            finally { Ui.Close(m); }
        }
    }
}
