/*
 * Runs a fixed sequence of connection checks and shows one colored row per finding. The checks
 * cover network, clock, DNS, system proxy, subscription and lines. Run starts automatically when
 * the dialog appears and again from the re-check button. Each check appends to both results and
 * the list panel through Add. At the end, the level-2 rows are counted into the summary line.
 * Report turns the same results plus a log tail into masked text for the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FeiTi.Core;
using FeiTi.Win;

namespace FeiTi.UI {
    /// <summary>
    /// 「检测连接」：一件一件地查，把结果摊开。
    /// </summary>
    public class DiagForm : BaseDialog {
        private readonly MainForm main;
        private readonly Label summary;          // 顶部一句话结论
        private readonly Panel list;             // 逐项结果
        private readonly FlatBtn btnAgain, btnCopy;
        /// <summary>
        /// Level 0 is OK (green), 1 is a warning (amber) and 2 is a failure (red). Only level 2
        /// counts toward the summary; Report prints all three levels.
        /// </summary>
        private readonly List<(int Level, string Text)> results = new List<(int, string)>();

        public DiagForm(MainForm m) : base(L.T("diag"), 460, 460) {
            main = m;
            Title(L.T("diag"), 18, 14);
            Hint(L.T("diag_tip"), 20, 42, 420, 36);

            summary = new Label { Font = Theme.F(11F, FontStyle.Bold), ForeColor = Theme.Amber, AutoSize = false, Bounds = new Rectangle(Sc(20), Sc(82), Sc(420), Sc(28)) };
            Controls.Add(summary);

            list = new Panel { AutoScroll = true, BackColor = Theme.Card, BorderStyle = BorderStyle.FixedSingle, Bounds = new Rectangle(Sc(20), Sc(114), Sc(420), Sc(286)) };
            Controls.Add(list);

            btnAgain = Btn(L.T("diag_recheck"), true, 20, 414, 110);
            btnAgain.Click += async (s, e) => await Run();
            btnCopy = Btn(L.T("diag_copy"), false, 138, 414, 200);
            // If the clipboard is unavailable, the error is swallowed and the click does nothing.
            btnCopy.Click += (s, e) => { try { Clipboard.SetText(Report()); } catch { } };
            var btnClose = Btn(L.T("close"), false, 346, 414, 94);
            btnClose.Click += (s, e) => Close();
            CancelButton = btnClose;
        }

        /// <summary>
        /// Runs the checks once, as soon as the dialog is first shown.
        /// </summary>
        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            await Run();
        }

        private void Add(int level, string text) {
            results.Add((level, text));
            // Each Add puts two labels in the panel, so Controls.Count / 2 is the number of rows
            // already shown. After three rows the count is 6, so y = 3·Sc(44)+Sc(6). This holds
            // only because Run clears the panel and nothing else is added to it.
            int y = (list.Controls.Count / 2) * Sc(44) + Sc(6);
            list.Controls.Add(new Label {
                Text = "●", ForeColor = level == 0 ? Theme.Green : level == 1 ? Theme.Amber : Theme.Red,
                Font = Theme.F(11F), AutoSize = false, Bounds = new Rectangle(Sc(8), y, Sc(20), Sc(24))
            });
            list.Controls.Add(new Label {
                Text = text, ForeColor = level == 2 ? Theme.Red : Theme.Text,
                Font = Theme.F(9.5F), AutoSize = false, Bounds = new Rectangle(Sc(30), y + Sc(2), Sc(380), Sc(42))
            });
        }

        private async Task Run() {
            // Both buttons stay disabled until all checks finish, so a second Run cannot
            // interleave rows and a half-built report cannot be copied.
            btnAgain.Enabled = btnCopy.Enabled = false;
            results.Clear();
            list.Controls.Clear();
            summary.ForeColor = Theme.Amber;
            summary.Text = L.T("diag_running");

            // ① 网络本身
            bool net = await Task.Run(() => NetCheck.InternetWorks());
            // The dialog may be closed during any await. This check and the identical ones after
            // each later await stop before any disposed control is touched.
            if (IsDisposed) return;
            Add(net ? 0 : 2, net ? L.T("diag_net_ok") : L.T("diag_net_bad"));

            // ② 时间：TLS 与 token 对时间敏感
            if (net) {
                double? off = await Task.Run(() => NetCheck.ClockOffsetSeconds());
                if (IsDisposed) return;
                // A clock off by more than 60 seconds in either direction is a failure, shown in
                // whole minutes of at least 1. For example, −90 s gives 1.5, which rounds to 2; 61
                // s gives 1.
                if (off == null) Add(1, L.T("diag_time_unknown"));
                else if (Math.Abs(off.Value) > 60) Add(2, L.T("time_bad", Math.Max(1, (int)Math.Round(Math.Abs(off.Value) / 60))));
                else Add(0, L.T("diag_time_ok"));
            }

            // ③ DNS
            if (net) {
                // No working DNS is a failure. A fallback server that works is only a warning, and
                // it names that server.
                var (server, fell, works) = await Task.Run(() => NetCheck.PickChinaDns());
                if (IsDisposed) return;
                if (!works) Add(2, L.T("diag_dns_bad"));
                else if (fell) Add(1, L.T("dns_fallback", server));
                else Add(0, L.T("diag_dns_ok"));
            }

            // ④ 系统代理
            bool tunUsable = main.S.Tun && Program.IsAdmin;
            // Outside TUN mode while connected, this check writes as well as reads. If the system
            // proxy no longer points at the mixed port, it is re-enabled. In any state other than
            // On or Off, no proxy row is added.
            if (main.State == ConnState.On && !tunUsable) {
                // 非 TUN 模式下检查系统代理是否仍指向本机，不是则重新设置。
                if (SystemProxy.IsOurs(main.MixedPort)) Add(0, L.T("diag_proxy_ok"));
                else { SystemProxy.Enable(main.MixedPort); Add(2, L.T("fe_proxy_taken") + L.T("diag_fixed")); }
            } else if (main.State == ConnState.Off) {
                // When disconnected, a proxy left pointing at a dead local port is cleaned up and
                // reported as a fixed failure. Otherwise an empty description counts as OK, and
                // any other proxy is shown masked.
                if (SystemProxy.PointsToDeadLocal()) { SystemProxy.CleanupStale(); Add(2, L.T("diag_proxy_dead") + L.T("diag_fixed")); }
                else {
                    string desc = SystemProxy.Describe();
                    Add(0, desc == "" ? L.T("diag_proxy_ok") : L.T("diag_proxy_other", Friendly.Mask(desc)));
                }
            }

            // ⑤ 订阅健康度：本地可判定的硬证据
            var sub = main.S.ActiveSub;
            // The order decides which message wins: missing, then expired, then used up. An Expire
            // or Total of 0 skips its check.
            if (sub == null) Add(2, L.T("diag_sub_none"));
            else if (sub.Expire > 0 && sub.Expire < Settings.Now) Add(2, L.T("diag_sub_expired"));
            else if (sub.Total > 0 && sub.Used >= sub.Total) Add(2, L.T("diag_sub_used"));
            else Add(0, L.T("diag_sub_ok", MainForm.SubName(sub)));

            // ⑥ 线路：已连接就测当前出口；未连接则对前 8 个非纯 UDP 节点做 TCP 测速。
            if (!net) {
                // Without network, the line test is skipped and reported as a warning.
                Add(1, L.T("diag_skip"));
            } else if (main.State == ConnState.On && main.Api != null) {
                int d = await main.Api.Delay("proxy", 8000);
                if (IsDisposed) return;
                // Only a positive delay counts as reachable; 0 or a negative value is a failure.
                Add(d > 0 ? 0 : 2, d > 0 ? L.T("diag_line_ok", d) : L.T("diag_line_bad"));
            } else if (main.Nodes.Count > 0) {
                // UDP-only nodes are left out of the TCP probe, and at most the first 8 of the
                // rest are probed in parallel. If none remain, no line row is added.
                var sample = main.Nodes.Where(n => !n.UdpOnly).Take(8).ToList();
                if (sample.Count > 0) {
                    var ds = await Task.WhenAll(sample.Select(n => Net.TcpPing(n.Server, n.Port, 4000)));
                    if (IsDisposed) return;
                    // One reachable node is enough for OK. For example, 3 of 8 replying reports
                    // 3/8.
                    int ok = ds.Count(d => d > 0);
                    Add(ok > 0 ? 0 : 2, ok > 0 ? L.T("diag_nodes_ok", ok, sample.Count) : L.T("diag_nodes_bad"));
                }
            }

            // Warnings do not count here, so a run with only amber rows still ends green.
            int bad = results.Count(r => r.Level == 2);
            summary.Text = bad == 0 ? L.T("diag_ok_all") : L.T("diag_bad_n", bad);
            summary.ForeColor = bad == 0 ? Theme.Green : Theme.Red;
            btnAgain.Enabled = btnCopy.Enabled = true;
        }

        /// <summary>
        /// 复制用的报告：检查结果 + 脱敏日志尾巴。
        /// </summary>
        private string Report() {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"FeiTi {Program.Version} | {Environment.OSVersion} | {Updater.PackageKey}");
            sb.AppendLine(summary.Text);
            foreach (var r in results) sb.AppendLine((r.Level == 0 ? "[OK] " : r.Level == 1 ? "[!]  " : "[X]  ") + r.Text);
            sb.AppendLine("----");
            var lines = main.Core.RecentLog.Split('\n');
            // Keeps the last 30 log lines; Math.Max keeps Skip at 0 for shorter logs. With 100
            // lines, the first 70 are skipped.
            foreach (var l in lines.Skip(Math.Max(0, lines.Length - 30))) sb.AppendLine(l.TrimEnd());
            // The whole report is masked, including the header and the result rows, not only the
            // log tail.
            return Friendly.Mask(sb.ToString());
        }
    }
}
