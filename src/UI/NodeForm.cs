/*
 * Shows the main form's nodes with stored delay, speed and unlock results, lets the user test one
 * selected node or all nodes, and switches the connection to a chosen node. Each test starts from
 * a drop-down button, collects its targets, calls Begin to lock out other runs and show the
 * progress bar, reports each finished node through Step, and ends with End, which saves the stats
 * and re-enables the buttons. Results go into NodeStats entries and are redrawn by ShowStats,
 * which finds rows through the node key kept in each item's Tag. The busy flag and the
 * cancellation source are shared by all runs, and the stop button and closing the form cancel
 * through that source. Delay tests run up to eight at a time, speed tests one at a time, and
 * unlock tests with one worker per probe port.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FeiTi.Core;

namespace FeiTi.UI
{
    public class NodeForm : BaseDialog
    {
        /// <summary>
        /// Supplies the node list, connection state, Api, probe ports, current node and saved
        /// selected key that every part of the dialog reads.
        /// </summary>
        readonly MainForm main;
        readonly ListView lv;
        readonly FlatBtn btnDelay, btnSpeed, btnUnlock, btnUse, btnStop;
        readonly ProgressBar bar;
        readonly Label progress;
        System.Threading.CancellationTokenSource cts;
        /// <summary>
        /// True from Begin until End; it blocks a second run and keeps Use from closing the form
        /// mid-test.
        /// </summary>
        bool busy;

        /// <summary>
        /// These indexes must match the order in which the constructor adds the columns, because
        /// the SubItems writes use them directly.
        /// </summary>
        const int ColName = 0;
        const int ColDelay = 1;
        const int ColSpeed = 2;
        const int ColUnlock = 3;
        const int ColTime = 4;

        public NodeForm(MainForm m) : base(L.T("node_title"), 640, 600)
        {
            main = m;
            Title(L.T("node_title"), 18, 14);
            Hint(L.T("node_tip"), 20, 42, 600, 20);

            lv = List(20, 66, 600, 372);
            lv.HeaderStyle = ColumnHeaderStyle.Clickable;
            lv.ShowItemToolTips = true;
            lv.Columns.Add(L.T("node_col_name"), Sc(236));
            lv.Columns.Add(L.T("node_col_delay"), Sc(70), HorizontalAlignment.Right);
            lv.Columns.Add(L.T("col_speed"), Sc(84), HorizontalAlignment.Right);
            lv.Columns.Add(L.T("col_unlock"), Sc(90), HorizontalAlignment.Center);
            lv.Columns.Add(L.T("col_time"), Sc(96), HorizontalAlignment.Center);
            lv.DoubleClick += async (s, e) => { if (!busy) await Use(); };
            // Header clicks toggle the direction; runs call SortBy with toggle false to force
            // their own order.
            lv.ColumnClick += (s, e) => SortBy(e.Column, true);

            Hint(L.T("nt_hint"), 20, 442, 600, 34);
            bar = new ProgressBar { Bounds = new Rectangle(Sc(20), Sc(480), Sc(500), Sc(16)), Visible = false };
            Controls.Add(bar);
            btnStop = Btn(L.T("nt_stop"), false, 530, 474, 90); btnStop.Visible = false;
            // Stopping only signals the token; each run notices it at its next check and finishes
            // through End.
            btnStop.Click += (s, e) => cts?.Cancel();
            progress = new Label { Font = Theme.F(9f), ForeColor = Theme.Amber, AutoSize = false, Bounds = new Rectangle(Sc(20), Sc(498), Sc(500), Sc(20)) };
            Controls.Add(progress);

            btnDelay  = MenuBtn(L.T("act_delay"), 20,  () => RunDelay(false),   () => RunDelay(true));
            btnSpeed  = MenuBtn(L.T("act_speed"), 128, () => RunSpeed(false),   () => RunSpeed(true));
            btnUnlock = MenuBtn(L.T("act_unlock"), 236, () => RunUnlock(false), () => RunUnlock(true));
            btnUse = Btn(L.T("node_use"), true, 420, 552, 110);
            btnUse.Click += async (s, e) => await Use();
            var close = Btn(L.T("close"), false, 538, 552, 82);
            close.Click += (s, e) => Close();
            // Escape closes the dialog through this button.
            CancelButton = close;

            // Runs after the buttons exist, because Fill disables them when there are no nodes.
            Fill();
        }

        /// <summary>
        /// The returned button pops its menu just below itself; the first item runs the single-node
        /// action and the second runs it for all nodes.
        /// </summary>
        FlatBtn MenuBtn(string text, int x, Func<Task> one, Func<Task> all)
        {
            var b = Btn(text + " ▾", false, x, 552, 102);
            var menu = new ContextMenuStrip { Font = Theme.F(9.5f) };
            menu.Items.Add(L.T("nt_one"), null, async (s, e) => await one());
            menu.Items.Add(L.T("nt_all"), null, async (s, e) => await all());
            b.Click += (s, e) => menu.Show(b, new Point(0, b.Height));
            return b;
        }

        // ===== 列表 =====
        void Fill()
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            // The automatic row has Tag "", node rows carry their key, and the empty-list row has
            // Tag null; NodeOf, SortBy and Use all tell them apart by this.
            lv.Items.Add(new ListViewItem(new[] { L.T("node_auto"), "", "", "", "" }) { Tag = "" });
            foreach (var n in main.Nodes)
            {
                var it = new ListViewItem(new[] { LinkParser.CleanName(n.Name), "", "", "", "" })
                {
                    Tag = n.Key,
                    UseItemStyleForSubItems = false
                };
                lv.Items.Add(it);
                // Only cells with stored results are filled, so untested nodes stay blank.
                ShowStats(it, n.Key);
            }
            if (main.Nodes.Count == 0)
            {
                lv.Items.Add(new ListViewItem(new[] { L.T("node_none"), "", "", "", "" }) { Tag = null, ForeColor = Theme.Hint });
                btnDelay.Enabled = btnSpeed.Enabled = btnUnlock.Enabled = btnUse.Enabled = false;
            }
            MarkCurrent();
            lv.EndUpdate();
        }

        /// <summary>
        /// Returns null for the automatic row, the empty-list row, or a key no longer present in
        /// main.Nodes.
        /// </summary>
        Node NodeOf(ListViewItem it) => it?.Tag is string key && key != "" ? main.Nodes.FirstOrDefault(n => n.Key == key) : null;
        ListViewItem ItemOf(Node n) => lv.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag as string == n.Key);

        void ShowStats(ListViewItem it, string key)
        {
            // Nodes without stored stats keep whatever their cells already show.
            if (it == null || !NodeStats.Has(key)) return;
            var s = NodeStats.Get(key);
            var tip = "";
            // Zero means never measured and a negative value means failed, e.g. 120 gives "120 ms"
            // in green, 450 gives amber, and -1 gives the timeout text in red.
            if (s.DelayMs != 0)
            {
                it.SubItems[ColDelay].Text = s.DelayMs > 0 ? s.DelayMs + " ms" : L.T("node_timeout");
                it.SubItems[ColDelay].ForeColor = s.DelayMs <= 0 ? Theme.Red : s.DelayMs < 300 ? Theme.Green : Theme.Amber;
            }
            if (s.SpeedMbps != 0)
            {
                // For example 25.34 shows as "25.3 Mbps" in green, while 8 shows in amber because
                // it is under 20.
                it.SubItems[ColSpeed].Text = s.SpeedMbps > 0 ? s.SpeedMbps.ToString("0.#") + " Mbps" : L.T("speed_fail");
                it.SubItems[ColSpeed].ForeColor = s.SpeedMbps <= 0 ? Theme.Red : s.SpeedMbps >= 20 ? Theme.Green : Theme.Amber;
            }
            // A negative UnlockOk means no unlock result; otherwise e.g. 5 of 7 shows as the
            // region, then "5/7", in amber, while 7/7 is green and 0/7 red.
            if (s.UnlockOk >= 0)
            {
                it.SubItems[ColUnlock].Text = (s.Region != "" ? s.Region + " " : "") + s.UnlockOk + "/" + s.UnlockTotal;
                it.SubItems[ColUnlock].ForeColor = s.UnlockOk == s.UnlockTotal ? Theme.Green : s.UnlockOk == 0 ? Theme.Red : Theme.Amber;
                // Each detail line is read as name|status|text and becomes a mark plus name and
                // text, e.g. "A|1|partial" becomes "△ A：partial"; lines with fewer than three
                // fields are kept as they are.
                tip = Win.Unlock.CountryName(s.Region) + "\n" + string.Join("\n", s.UnlockDetail.Split('\n').Select(l =>
                {
                    var p = l.Split('|');
                    if (p.Length < 3) return l;
                    var mark = p[1] == "0" ? "✓" : p[1] == "1" ? "△" : p[1] == "2" ? "✗" : "?";
                    return mark + " " + p[0] + "：" + p[2];
                }));
            }
            // A failed speed test puts its reason at the top of the tooltip.
            if (s.SpeedMbps < 0 && s.SpeedWhy != "") tip = s.SpeedWhy + (tip != "" ? "\n" + tip : "");
            it.ToolTipText = tip;
            // LastAt holds Unix seconds and is shown in local time; zero leaves the cell
            // unchanged.
            if (s.LastAt > 0) it.SubItems[ColTime].Text = DateTimeOffset.FromUnixTimeSeconds(s.LastAt).LocalDateTime.ToString("MM-dd HH:mm");
        }

        void SetCell(Node n, int col, string text, Color color)
        {
            var it = ItemOf(n);
            if (it == null) return;
            it.SubItems[col].Text = text;
            it.SubItems[col].ForeColor = color;
        }

        void MarkCurrent()
        {
            foreach (ListViewItem it in lv.Items)
            {
                var key = it.Tag as string;
                // The automatic row counts as current when the saved selected key is empty.
                bool cur = key != null && key == main.S.SelectedKey;
                // The old marker is stripped first so repeated calls never stack "● ●".
                var t = it.Text.TrimStart('●', ' ');
                it.Text = cur ? "● " + t : t;
                it.Font = cur ? Theme.F(9.5f, FontStyle.Bold) : lv.Font;
                it.ForeColor = cur ? Theme.Blue : Theme.Text;
                if (cur) { it.Selected = true; it.EnsureVisible(); }
            }
        }

        int sortCol = -1;
        bool sortDesc;

        void SortBy(int col, bool toggle)
        {
            // The same column flips direction; a new column starts descending for speed, unlock
            // and time, and ascending for name and delay.
            if (toggle) { sortDesc = sortCol == col ? !sortDesc : col == ColSpeed || col == ColUnlock || col == ColTime; sortCol = col; }
            // Only node rows move; the automatic and empty-list rows are left in place and the
            // sorted rows are re-added after them.
            var sortable = lv.Items.Cast<ListViewItem>().Where(i => i.Tag is string key && key != "").ToList();
            Func<ListViewItem, double> num = it =>
            {
                var s = it.Tag is string key && NodeStats.Has(key) ? NodeStats.Get(key) : null;
                switch (col)
                {
                    // Ascending delay order then reads e.g. 80, 200, failed (1e8), untested (1e9).
                    case ColDelay: return s == null || s.DelayMs == 0 ? 1e9 : (s.DelayMs < 0 ? 1e8 : s.DelayMs);   // 未测/失败排后
                    // Untested sorts at -2, below failures stored as -1, so in descending order
                    // both fall to the bottom.
                    case ColSpeed: return s == null || s.SpeedMbps == 0 ? -2 : s.SpeedMbps;
                    case ColUnlock: return s == null || s.UnlockOk < 0 ? -1 : s.UnlockOk;
                    case ColTime: return s == null ? 0 : s.LastAt;
                    default: return 0;
                }
            };
            var ordered = col == ColName
                ? (sortDesc ? sortable.OrderByDescending(i => i.Text).ToList() : sortable.OrderBy(i => i.Text).ToList())
                : (sortDesc ? sortable.OrderByDescending(num).ToList() : sortable.OrderBy(num).ToList());
            lv.BeginUpdate();
            // Items are moved, not rebuilt, so their cells, colours and tags survive.
            foreach (var i in sortable) lv.Items.Remove(i);
            foreach (var i in ordered) lv.Items.Add(i);
            lv.EndUpdate();
        }

        // ===== 测试任务 =====
        System.Threading.CancellationToken Begin(int total)
        {
            // Only the three test buttons are disabled; Use stays enabled, and the Maximum of at
            // least 1 keeps the bar valid for a zero total.
            busy = true;
            cts = new System.Threading.CancellationTokenSource();
            btnDelay.Enabled = btnSpeed.Enabled = btnUnlock.Enabled = false;
            bar.Maximum = Math.Max(1, total); bar.Value = 0;
            bar.Visible = btnStop.Visible = true;
            progress.ForeColor = Theme.Amber;
            return cts.Token;
        }

        /// <summary>
        /// Calls arriving after the form is disposed are ignored, and the value is clamped to the
        /// bar's range.
        /// </summary>
        void Step(string action, int done, int total, string name)
        {
            if (IsDisposed) return;
            bar.Value = Math.Min(bar.Maximum, done);
            progress.Text = L.T("nt_running", action, done, total, name);
        }

        void End(string action, int done, bool stopped)
        {
            // Saving comes before the disposal check so results are kept even if the form has
            // already closed.
            NodeStats.Save();
            if (IsDisposed) return;
            busy = false;
            bar.Visible = btnStop.Visible = false;
            btnDelay.Enabled = btnSpeed.Enabled = btnUnlock.Enabled = main.Nodes.Count > 0;
            progress.ForeColor = stopped ? Theme.Hint : Theme.Green;
            progress.Text = stopped ? L.T("nt_stopped", action, done) : L.T("nt_done", action, done);
        }

        System.Collections.Generic.List<Node> Targets(bool all)
        {
            // Without all, the selected row decides; the automatic row resolves to the node whose
            // Tag equals main.NowNode, and no match shows a red prompt and returns an empty list
            // so callers quit before Begin.
            if (all) return main.Nodes.ToList();
            var n = lv.SelectedItems.Count > 0 ? NodeOf(lv.SelectedItems[0]) : null;
            if (n == null && lv.SelectedItems.Count > 0 && lv.SelectedItems[0].Tag as string == "")
                n = main.Nodes.FirstOrDefault(x => x.Tag == main.NowNode);      // 自动选择 → 当前那个
            if (n == null) { progress.ForeColor = Theme.Red; progress.Text = L.T("nt_pick"); return new System.Collections.Generic.List<Node>(); }
            return new System.Collections.Generic.List<Node> { n };
        }

        bool NeedConnection()
        {
            // Speed and unlock tests need a live connection, an Api and at least one probe port;
            // delay tests do not call this.
            if (main.State == ConnState.On && main.Api != null && main.ProbePorts.Count > 0) return true;
            progress.ForeColor = Theme.Red;
            progress.Text = L.T("ul_need_conn");
            return false;
        }

        // ===== 延迟 =====
        async Task RunDelay(bool all)
        {
            if (busy) return;
            var targets = Targets(all);
            if (targets.Count == 0) return;
            var action = L.T("act_delay");
            var token = Begin(targets.Count);
            Step(action, 0, targets.Count, LinkParser.CleanName(targets[0].Name));
            // The connection state is captured once: when connected, delay is measured through the
            // Api with a 5 s limit, otherwise by a TCP ping with 3 s.
            var connected = main.State == ConnState.On && main.Api != null;
            var api = main.Api;
            int done = 0;
            foreach (var n in targets) SetCell(n, ColDelay, L.T("node_testing"), Theme.Hint);
            // At most eight delay tests run at once.
            var gate = new System.Threading.SemaphoreSlim(8);
            await Task.WhenAll(targets.Select(async n =>
            {
                await gate.WaitAsync();
                try
                {
                    // After cancellation the remaining tasks still pass the gate, skip the test,
                    // and are counted in finally.
                    if (token.IsCancellationRequested) return;
                    int ms;
                    if (connected) ms = await api.Delay(n.Tag, 5000);
                    else
                    {
                        // UDP-only nodes are skipped without a connection, since a TCP ping cannot
                        // reach them.
                        if (n.UdpOnly) { SetCell(n, ColDelay, L.T("node_udp_hint"), Theme.Hint); return; }
                        ms = await Win.Net.TcpPing(n.Server, n.Port, 3000);
                    }
                    if (IsDisposed) return;
                    var s = NodeStats.Get(n.Key);
                    // Any result of zero or below is stored as -1, because zero means never
                    // measured.
                    s.DelayMs = ms > 0 ? ms : -1;
                    s.DelayAt = Settings.Now;
                    ShowStats(ItemOf(n), n.Key);
                }
                finally
                {
                    gate.Release();
                    // The continuations resume on the UI thread, so the ++done updates and the
                    // control writes happen one at a time.
                    if (!IsDisposed) Step(action, ++done, targets.Count, LinkParser.CleanName(n.Name));
                }
            }).ToList());
            // If the form closed during the run, only the save is needed.
            if (IsDisposed) { NodeStats.Save(); return; }
            if (all && !token.IsCancellationRequested) { sortCol = ColDelay; sortDesc = false; SortBy(ColDelay, false); }   // 全部测延迟 → 按延迟升序
            End(action, done, token.IsCancellationRequested);
        }

        // ===== 速度 =====
        async Task RunSpeed(bool all)
        {
            if (busy || !NeedConnection()) return;
            var targets = Targets(all);
            if (targets.Count == 0) return;
            var action = L.T("act_speed");
            var token = Begin(targets.Count);
            Step(action, 0, targets.Count, LinkParser.CleanName(targets[0].Name));
            var api = main.Api;
            // Speed tests use only the first probe port, and nodes are tested strictly in
            // sequence.
            int port = main.ProbePorts[0];
            int done = 0;
            foreach (var n in targets)
            {
                if (token.IsCancellationRequested || IsDisposed) break;
                Step(action, done, targets.Count, LinkParser.CleanName(n.Name));
                SetCell(n, ColSpeed, L.T("node_testing"), Theme.Hint);
                var why = "";
                // The synchronous test runs on a pool thread; its failure reason comes back
                // through the captured why.
                var mbps = await Task.Run(() => Win.Unlock.SpeedTest(api, 0, port, n, token, out why));
                if (IsDisposed) break;
                // A cancelled test discards its result and puts the cell back to the stored stats
                // instead of the testing text.
                if (token.IsCancellationRequested) { ShowStats(ItemOf(n), n.Key); break; }
                var s = NodeStats.Get(n.Key);
                s.SpeedMbps = mbps > 0 ? mbps : -1;
                s.SpeedWhy = mbps > 0 ? "" : why;
                s.SpeedAt = Settings.Now;
                ShowStats(ItemOf(n), n.Key);
                Step(action, ++done, targets.Count, LinkParser.CleanName(n.Name));
                // Saving every fifth node limits lost results if the program stops mid-run.
                if (done % 5 == 0) NodeStats.Save();
            }
            if (all && !token.IsCancellationRequested && !IsDisposed) { sortCol = ColSpeed; sortDesc = true; SortBy(ColSpeed, false); }   // 全部测速 → 按速度降序
            End(action, done, token.IsCancellationRequested);
        }

        // ===== 解锁 =====
        async Task RunUnlock(bool all)
        {
            if (busy || !NeedConnection()) return;
            var targets = Targets(all);
            if (targets.Count == 0) return;
            if (!all)
            {
                // A single node opens the modal unlock dialog, and the row is redrawn afterwards
                // from whatever stats are stored.
                using (var f = new UnlockForm(main, targets[0])) f.ShowDialog(this);
                ShowStats(ItemOf(targets[0]), targets[0].Key);
                return;
            }
            var action = L.T("act_unlock");
            var token = Begin(targets.Count);
            Step(action, 0, targets.Count, LinkParser.CleanName(targets[0].Name));

            var api = main.Api;
            // Each worker uses its index as the channel along with its own port, and all workers
            // pull from one queue under a lock.
            var ports = main.ProbePorts.ToList();
            var queue = new System.Collections.Generic.Queue<Node>(targets);
            int done = 0;
            foreach (var n in targets) SetCell(n, ColUnlock, L.T("nt_waiting"), Theme.Hint);
            await Task.WhenAll(Enumerable.Range(0, ports.Count).Select(async ch =>
            {
                while (true)
                {
                    Node n;
                    lock (queue)
                    {
                        // A worker quits when the queue is empty or on cancel; unchecked nodes
                        // stay in the queue.
                        if (queue.Count == 0 || token.IsCancellationRequested) return;
                        n = queue.Dequeue();
                    }
                    if (IsDisposed) return;
                    SetCell(n, ColUnlock, L.T("nt_checking"), Theme.Amber);
                    var (_, results) = await Task.Run(() => Win.Unlock.CheckNode(api, ch, ports[ch], n));
                    if (IsDisposed) return;
                    // null: the check failed as a whole and nothing was saved
                    if (results == null) SetCell(n, ColUnlock, L.T("speed_fail"), Theme.Red); else ShowStats(ItemOf(n), n.Key);
                    Step(action, ++done, targets.Count, LinkParser.CleanName(n.Name));
                    if (done % 4 == 0) NodeStats.Save();                           // 解锁写盘频繁且较大，每几台存一次防断电
                }
            }).ToList());
            if (IsDisposed) { NodeStats.Save(); return; }
            // Nodes left in the queue lose their waiting text and show their earlier stored result
            // again.
            foreach (var n in queue)                  // 没来得及测的恢复成空格
            {
                SetCell(n, ColUnlock, "", Theme.Text);
                ShowStats(ItemOf(n), n.Key);
            }
            // The all check is not needed here because the single-node path returned earlier.
            if (!token.IsCancellationRequested) { sortCol = ColUnlock; sortDesc = true; SortBy(ColUnlock, false); }   // 解锁数高的排上面
            End(action, done, token.IsCancellationRequested);
        }

        async Task Use()
        {
            // The automatic row ("") is accepted and the empty-list row (null) is not.
            if (lv.SelectedItems.Count == 0 || !(lv.SelectedItems[0].Tag is string key)) return;
            await main.ChooseNode(key);
            MarkCurrent();
            // While a test is running the form stays open and only the current-node mark moves.
            if (!busy) Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancelling stops any running test, and the save keeps results gathered so far.
            cts?.Cancel();
            NodeStats.Save();
            base.OnFormClosed(e);
        }
    }
}
