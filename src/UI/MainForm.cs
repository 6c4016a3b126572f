/*
 * Runs the main window and tray icon of a proxy client that drives an external core process.
 * Connect writes a config file, starts the core, polls its control API until it answers, and then
 * points the system proxy at the core's mixed port. The connectGen counter lets a later Connect,
 * Disconnect or core exit cancel a connect that is still in flight, because the connect path
 * re-checks it after its awaits. While connected, a 3-second timer polls the current node and
 * checks whether traffic still flows; an hourly timer refreshes subscriptions and checks for
 * updates. Subscriptions are fetched, saved as one file per subscription id and reloaded into
 * Nodes, and a change reconnects a live session; UpdateView redraws the window and tray from
 * State, the settings and the cached status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using FeiTi.Core;
using FeiTi.Win;

namespace FeiTi.UI
{
    /// <summary>
    /// Network and process calls are pushed into Task.Run, and their results are applied after
    /// await on the UI thread, since WinForms controls must be touched from the thread that created
    /// them.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Persisted settings; each change made here is followed by S.Save() so that it survives a
        /// restart or an update relaunch.
        /// </summary>
        public readonly Settings S;
        /// <summary>
        /// A single runner is reused for every connect; its Exited event is wired once in the
        /// constructor.
        /// </summary>
        public readonly CoreRunner Core = new CoreRunner();
        /// <summary>
        /// Replaced on every successful start. Code captures a local copy and compares it with Api
        /// after an await, so it can tell that a reconnect happened in between.
        /// </summary>
        public ClashApi Api;
        /// <summary>
        /// Drives the big button, the tray icon and most guards: Off, Connecting (core started, not
        /// yet usable) or On.
        /// </summary>
        public ConnState State = ConnState.Off;
        /// <summary>
        /// Reloaded from S.LoadNodes whenever the active subscription or its file changes.
        /// </summary>
        public List<Node> Nodes = new List<Node>();
        /// <summary>
        /// Ports chosen per connect. They stay 0 until the first connect, and the old value is
        /// still passed to SystemProxy.Restore after a disconnect.
        /// </summary>
        private int mixedPort = 0;
        private int apiPort = 0;
        /// <summary>
        /// Filled during Connect with four free ports found after the API port, and passed to the
        /// config builder.
        /// </summary>
        private readonly List<int> probePorts = new List<int>();
        /// <summary>探测用的 4 个端口。</summary>
        public IReadOnlyList<int> ProbePorts { get { return probePorts; } }
        /// <summary>当前实际连着哪个节点（自动模式下是代理最终落到的那个，不是 auto 组本身）。</summary>
        public string NowNode { get { return nowNode; } }
        /// <summary>混合代理口。</summary>
        public int MixedPort { get { return mixedPort; } }
        /// <summary>
        /// Bumped at the start of each Connect, by each Disconnect and by a core exit. Example:
        /// Connect takes generation 5 and is awaiting the DNS pick; the user clicks stop,
        /// Disconnect makes it 6, and the connect returns as soon as its await finishes.
        /// </summary>
        private int connectGen = 0;
        /// <summary>
        /// Set only by ExitApp. It stops core-exit handling from reconnecting, and it lets
        /// OnFormClosing really close instead of hiding.
        /// </summary>
        private bool exiting = false;
        /// <summary>
        /// Re-entry guard: a second RefreshSubs while one is running returns false at once.
        /// </summary>
        private bool busySubs = false;
        /// <summary>
        /// Result of the last update check; UpdateView shows the update button only when it reports
        /// a newer version.
        /// </summary>
        private Updater.Info pendingUpdate = null;

        // 控件
        private BigButton big;
        private Label lblStatus, lblModeHint, lblSubSummary;
        private ComboBox cbSub;
        /// <summary>
        /// True while FillSubCombo repopulates the combo, so the SelectedIndexChanged handler does
        /// not switch subscriptions in response.
        /// </summary>
        private bool fillingSubs = false;
        private LinkLabel lnkNode, lnkSettings, lnkDiag, lnkRefresh, lnkManage;
        private FlatBtn btnUpdate;
        private Segmented seg;
        private PasteBox txtSub;
        private FlatBtn btnAdd;
        /// <summary>
        /// Cached so that UpdateView, and a UI rebuilt after a language change, can restore the
        /// last status.
        /// </summary>
        private string statusText = "";
        private Color statusColor = Theme.Hint;
        /// <summary>
        /// Name of the node traffic actually goes through, as read from the API; it is cleared on
        /// each connect and disconnect.
        /// </summary>
        private string nowNode = "";
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300 };

        // 托盘
        private NotifyIcon tray;
        /// <summary>
        /// Tray icons for off, on, connecting and on-but-line-dead; UpdateView picks one of them.
        /// </summary>
        private Icon iconOn, iconOff, iconBusy, iconBad;

        // 定时
        private readonly System.Windows.Forms.Timer nowTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        /// <summary>
        /// Started in the constructor and runs whether or not a connection is up.
        /// </summary>
        private readonly System.Windows.Forms.Timer hourly = new System.Windows.Forms.Timer { Interval = 60 * 60 * 1000 };
        /// <summary>
        /// Makes OnStartup run once, whether it comes from OnShown or from the hidden autostart
        /// path.
        /// </summary>
        private bool started = false;

        /// <summary>
        /// Last list of combo labels plus active id; it lets FillSubCombo skip rebuilding the combo
        /// when nothing changed.
        /// </summary>
        private string subComboSig = null;
        /// <summary>
        /// Settings.Now value of the last automatic reconnect after a core crash; another one is
        /// allowed only after 60 seconds.
        /// </summary>
        private long lastAutoReconnect = 0;
        /// <summary>
        /// With the 3 s timer, every 5th tick (15 s) runs the stall check and every 20th tick (60
        /// s) checks the system proxy.
        /// </summary>
        private int nowTicks = 0;
        /// <summary>
        /// Time of the last re-enable of the system proxy; re-enabling is limited to once per 300
        /// seconds.
        /// </summary>
        private long lastProxyFix = 0;
        /// <summary>
        /// Keeps stall checks from overlapping when a check outlasts the 15 seconds between them.
        /// </summary>
        private bool checkBusy = false;
        /// <summary>
        /// Set when a dead line is confirmed without auto-switch; it turns the tray icon red until
        /// traffic or a test succeeds.
        /// </summary>
        private bool lineDead = false;
        /// <summary>
        /// Core.ErrorCount seen at the last check, so only newly logged errors count.
        /// </summary>
        private int lastErrors = 0;
        /// <summary>
        /// Time of the last successful delay test. Log errors force a test only when this is over
        /// 300 seconds old.
        /// </summary>
        private long lastOkTest = 0;
        /// <summary>
        /// Download byte counter from the last traffic sample; -1 means there is no sample yet, so
        /// the first sample cannot count as growth.
        /// </summary>
        private long lastDown = -1;
        /// <summary>
        /// Seconds without download growth while connections are open, added in 15-second steps.
        /// </summary>
        private int stallSec = 0;
        /// <summary>
        /// Consecutive failed delay tests; two are needed before the line counts as dead.
        /// </summary>
        private int deadFails = 0;

        /// <summary>
        /// DPI factor used by Sc; at 144 DPI it is 1.5, so a 400-pixel design width becomes 600.
        /// </summary>
        private float scale = 1f;
        /// <summary>
        /// Generation of the latest subscription message, so an older message's timer does not
        /// overwrite a newer one.
        /// </summary>
        private int msgGen = 0;
        /// <summary>
        /// Last clipboard text already offered, so reactivating the window doesn't paste the same
        /// text again.
        /// </summary>
        private string lastClip = "";
        /// <summary>
        /// Set by RefreshSubs when any fetch failed; startup then retries through the proxy once
        /// connected.
        /// </summary>
        private bool lastRefreshFailed = false;
        private bool checkingUpdate = false;
        /// <summary>
        /// Remembers whether a session was live before an update, so a failed update can reconnect
        /// it.
        /// </summary>
        private bool wasOnForUpdate = false;
        /// <summary>流量停滞多少秒后才实测一次线路。</summary>
        private int stallLimit = 30;

        /// <summary>
        /// Builds the icons, hooks, timers and controls. Connecting is left to OnStartup, which
        /// runs when the window is shown or from the autostart path.
        /// </summary>
        public MainForm(Settings settings)
        {
            S = settings;
            // Loaded before BuildUI, so the first view already knows whether any nodes exist.
            Nodes = S.LoadNodes();

            // Scale is the DPI over 96, and AutoScaleMode is switched off so WinForms does not
            // scale the Sc-sized layout a second time.
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ClientSize = new Size(Sc(400), Sc(584));

            iconOff = Icons.MakeIcon(Theme.Gray, Theme.Hint);
            iconOn = Icons.MakeIcon(Theme.GreenLight, Theme.Green);
            iconBusy = Icons.MakeIcon(Theme.AmberLight, Theme.Amber);
            iconBad = Icons.MakeIcon(Color.FromArgb(248, 113, 113), Theme.Red);
            // Uses the executable's own icon; if extraction throws, a generated blue icon is used
            // instead.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { Icon = Icons.MakeIcon(Theme.BlueLight, Theme.Blue); }

            tray = new NotifyIcon { Icon = iconOff, Visible = true };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };
            // A balloon clicked while the line is dead opens the node list, since that balloon is
            // the one reporting the dead line.
            tray.BalloonTipClicked += (s, e) => { ShowMain(); if (lineDead) OpenNodes(); };

            // The event may fire off the UI thread, so it is marshalled with BeginInvoke; it is
            // dropped during exit or before the handle exists, and any marshalling exception is
            // swallowed.
            Core.Exited += reason => {
                try { if (!exiting && IsHandleCreated) BeginInvoke((Action)(() => OnCoreExited(reason))); } catch { }
            };

            // Async lambdas: a slow RefreshNow does not stop the timer, which is why CheckStall
            // has its own checkBusy guard.
            nowTimer.Tick += async (s, e) => await RefreshNow();
            hourly.Tick += async (s, e) => await Background();
            hourly.Start();

            // Ending the Windows session stops the core and restores the system proxy even though
            // the form never receives a normal close.
            SystemEvents.SessionEnding += (s, e) => Cleanup();
            SystemEvents.PowerModeChanged += (s, e) => {
                // After a resume, CheckAfterResume tests the line through the proxy and reconnects
                // only if that test fails.
                if (e.Mode == PowerModes.Resume)
                    BeginInvoke((Action)(async () => await CheckAfterResume()));
            };

            BuildUI();
            SetStatus(Nodes.Count == 0 ? L.T("st_nosub") : L.T("st_off"), Theme.Hint);

            // Each time Program.ShowSignal is set, the window is brought up. WaitOne blocks, so it
            // runs on a background thread that does not keep the process alive.
            new Thread(() => {
                while (Program.ShowSignal != null)
                {
                    Program.ShowSignal.WaitOne();
                    try { BeginInvoke((Action)ShowMain); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Converts a 96-DPI layout value to pixels with rounding; at scale 1.25, Sc(24) is 30.
        /// </summary>
        private int Sc(float v) { return (int)Math.Round(v * scale); }

        protected override void SetVisibleCore(bool value)
        {
            // 开机自启：不露面，直接在后台启动
            // The constructor's CreateGraphics has already made the handle, so the first show is
            // told apart by "started" instead.
            if (!started && Program.HasArg("--autostart"))
            {
                // A hidden form never raises OnShown, so startup is queued here instead. Later
                // shows find started set and behave normally.
                value = false;
                BeginInvoke((Action)(async () => await OnStartup()));
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Normal launch path into OnStartup; the started flag stops it from running twice
        /// alongside the autostart path.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await OnStartup();
        }

        /// <summary>
        /// Order matters: fetch subscriptions (briefly), connect, finish the fetch, check for
        /// updates, then check the clock.
        /// </summary>
        private async Task OnStartup()
        {
            if (started) return;
            started = true;

            AskShortcut();

            if (Program.HasArg("--updated"))
                tray.ShowBalloonTip(5000, L.T("app"), L.T("upd_done", Program.Version), ToolTipIcon.Info);

            // 先拉机场，覆盖缓存
            Task<bool> subTask = null;
            // Waits at most 8 seconds for the fetch so a slow subscription server doesn't delay
            // connecting. The fetch keeps running, and the connect uses whatever nodes are saved
            // by then.
            if (S.Subs.Any(x => x.Url != ""))
            {
                SetStatus(L.T("sub_startup"), Theme.Amber);
                UpdateView();
                subTask = RefreshSubs(true);
                await Task.WhenAny(subTask, Task.Delay(8000));
                // Replaces the "fetching" status unless a connect is already under way.
                if (State == ConnState.Off) SetStatus(Nodes.Count == 0 ? L.T("st_nosub") : L.T("st_off"), Theme.Hint);
                UpdateView();
            }

            // Connects if the command line asks for it, or if the previous session ended while
            // connected.
            if (Program.HasArg("--connect") || S.WasConnected)
                await Connect();

            // 连上之后等机场拉完；上次拉取失败的话借着代理再拉一次
            if (subTask != null) { await subTask; if (lastRefreshFailed && State == ConnState.On) await RefreshSubs(true); }

            // 最后才查更新
            await Task.Delay(3000);
            // 启动时不管上次什么时候查过，都强制查一次
            S.LastUpdateCheck = 0;
            // With LastUpdateCheck zeroed, Background always runs the update check here; due
            // subscriptions are refreshed as well.
            await Background();

            // 本机时间偏得离谱时业务网站会报"连接不是私密连接"
            var off = await Task.Run(() => NetCheck.ClockOffsetSeconds());
            // Only offsets over one minute are reported, rounded to minutes: an offset of 200
            // seconds shows as 3 minutes.
            if (off.HasValue && Math.Abs(off.Value) > 60)
            {
                var msg = L.T("time_bad", (int)Math.Max(1, Math.Round(Math.Abs(off.Value) / 60)));
                // Leaves a "connecting" status alone; the clock warning still goes to the tray
                // when the window is hidden.
                if (State != ConnState.Connecting) SetStatus(msg, Theme.Red);
                if (!Visible) tray.ShowBalloonTip(8000, L.T("app"), msg, ToolTipIcon.Warning);
                UpdateView();
            }
        }

        /// <summary>
        /// 第一次启动时问一次要不要放桌面快捷方式。
        /// 没有快捷方式的人多半根本不知道这东西能开机自己连上——光有一个开关等于没有。
        /// 问过就不再问，用户先删了快捷方式也不会被追着建回来。
        /// </summary>
        private void AskShortcut()
        {
            // Every failure is swallowed: a shortcut problem must not block startup.
            try
            {
                string exe = Path.Combine(Program.AppDir, "FeiTi.exe");
                // 已经建过快捷方式：还在的话刷新一次，让它指向当前的程序
                if (S.ShortcutPath != "")
                {
                    // Rewrites an existing shortcut so it targets the current executable. A
                    // shortcut the user deleted is not recreated.
                    if (File.Exists(S.ShortcutPath)) DesktopShortcut.Create(S.ShortcutPath, exe, L.T("app"));
                    return;
                }
                // Launches made by autostart or by the update restart (--wait) never show the
                // question.
                if (S.ShortcutAsked || Program.HasArg("--autostart") || Program.HasArg("--wait")) return;
                // Stored before the dialog, so answering No or closing the app mid-question still
                // counts as asked.
                S.ShortcutAsked = true;
                S.Save();
                if (MessageBox.Show(this, L.T("shortcut_ask"), L.T("app"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var lnk = DesktopShortcut.DesktopPath(L.T("app"));
                if (DesktopShortcut.Create(lnk, exe, L.T("app")))
                {
                    S.ShortcutPath = lnk;
                    S.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Called hourly and once at startup; each part runs only when it is due.
        /// </summary>
        private async Task Background()
        {
            // 机场给了更新间隔的订阅，到点就在后台刷新
            if (S.Subs.Any(x => x.Url != "" && x.IntervalHours > 0 && Settings.Now - x.UpdatedAt > x.RefreshSeconds))
                await RefreshSubs(true);
            // 3 × 3600 = 10800 seconds. Because the timer is hourly, the check runs at the first
            // tick after three hours have passed.
            if (Settings.Now - S.LastUpdateCheck > 3 * 3600)
                await CheckUpdate(true);
        }

        // ============================================================
        //  UI
        // ============================================================

        private void BuildUI()
        {
            // Also called by LanguageChanged; Controls.Clear drops the old controls, and all field
            // references are reassigned below.
            SuspendLayout();
            Controls.Clear();
            Font = Theme.F(9.5f);
            Text = L.T("app") + "  " + Program.Version;

            // Layout is written in 96-DPI units and passed through Sc: W is 400, and the content
            // width cw is 400 - 48 = 352.
            int W = 400, pad = 24, cw = W - pad * 2;

            var lblTitle = new Label { Text = L.T("app"), Font = Theme.F(16, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Location = new Point(Sc(pad - 2), Sc(14)) };
            var lblSlogan = new Label { Text = L.T("slogan"), Font = Theme.F(9), ForeColor = Theme.Hint, AutoSize = true, Location = new Point(Sc(pad), Sc(48)) };

            lnkSettings = MakeLink(L.T("settings"), 9.5f);
            // Right-aligns the link using its measured width, since the text length depends on
            // language.
            lnkSettings.Location = new Point(Sc(W - pad) - lnkSettings.PreferredWidth, Sc(22));
            lnkSettings.LinkClicked += (s, e) => OpenSettings();
            lnkDiag = MakeLink(L.T("diag"), 9.5f);
            lnkDiag.Location = new Point(lnkSettings.Left - Sc(14) - lnkDiag.PreferredWidth, Sc(22));
            lnkDiag.LinkClicked += (s, e) => OpenDiag();

            // Centred horizontally: (400 - 176) / 2 = 112 design units from the left.
            big = new BigButton { Bounds = new Rectangle(Sc((W - 176) / 2), Sc(72), Sc(176), Sc(176)) };
            big.Click += async (s, e) => await Toggle();

            lblStatus = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.F(11.5f, FontStyle.Bold), Bounds = new Rectangle(Sc(pad), Sc(256), Sc(cw), Sc(46)) };

            lnkNode = MakeLink("", 9.5f);
            lnkNode.Location = new Point(Sc(pad), Sc(304));
            lnkNode.LinkClicked += (s, e) => OpenNodes();

            // Index 1 is global mode and index 0 is smart mode, matching S.Global.
            seg = new Segmented { Items = new[] { L.T("mode_smart"), L.T("mode_global") }, Selected = S.Global ? 1 : 0, Bounds = new Rectangle(Sc(pad + 30), Sc(334), Sc(cw - 60), Sc(36)) };
            seg.SelectedChanged += async (s, e) => await SetMode(seg.Selected == 1);

            lblModeHint = new Label { AutoSize = false, TextAlign = ContentAlignment.TopCenter, Font = Theme.F(9), ForeColor = Theme.Hint, Bounds = new Rectangle(Sc(pad), Sc(374), Sc(cw), Sc(36)) };

            var line = new Label { BackColor = Theme.Line, Bounds = new Rectangle(Sc(pad), Sc(414), Sc(cw), 1) };

            var lblSubTitle = new Label { Text = L.T("sub_title"), Font = Theme.F(10.5f, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Location = new Point(Sc(pad - 2), Sc(424)) };
            var lblSubTip = new Label { Text = L.T("sub_tip"), Font = Theme.F(8.5f), ForeColor = Theme.Hint, AutoSize = false, Bounds = new Rectangle(Sc(pad), Sc(448), Sc(cw), Sc(18)) };

            txtSub = new PasteBox { Cue = L.T("sub_placeholder"), Font = Theme.F(10), BorderStyle = BorderStyle.FixedSingle, Bounds = new Rectangle(Sc(pad), Sc(470), Sc(cw - 84), Sc(30)) };
            btnAdd = new FlatBtn(true) { Text = L.T("sub_add"), Font = Theme.F(10, FontStyle.Bold), Bounds = new Rectangle(Sc(W - pad - 76), Sc(469), Sc(76), txtSub.Height + 2) };
            btnAdd.Click += async (s, e) => await AddSub();
            // Enter in the paste box triggers AddSub.
            AcceptButton = btnAdd;

            cbSub = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.F(9.5f), Bounds = new Rectangle(Sc(pad), Sc(508), Sc(cw - 116), Sc(28)) };
            cbSub.SelectedIndexChanged += async (s, e) =>
            {
                // Ignores changes made while filling and any index outside the list, for example
                // -1 when nothing is active.
                if (fillingSubs || cbSub.SelectedIndex < 0 || cbSub.SelectedIndex >= S.Subs.Count) return;
                await UseSub(S.Subs[cbSub.SelectedIndex]);
            };

            lblSubSummary = new Label { AutoSize = false, Font = Theme.F(9), ForeColor = Theme.Hint, Bounds = new Rectangle(Sc(pad), Sc(540), Sc(cw), Sc(36)) };

            lnkRefresh = MakeLink(L.T("sub_refresh"), 9f);
            lnkRefresh.Location = new Point(Sc(W - pad - 104), Sc(512));
            lnkRefresh.LinkClicked += async (s, e) => await RefreshSubs(false);

            lnkManage = MakeLink(L.T("sub_manage"), 9f);
            lnkManage.Location = new Point(Sc(W - pad - 36), Sc(512));
            lnkManage.LinkClicked += (s, e) => OpenSubs();

            // Placed at y 582, below the normal 584-unit client height; UpdateView grows the form
            // to 624 only while an update is offered.
            btnUpdate = new FlatBtn(true) { Font = Theme.F(9.5f, FontStyle.Bold), BackColor = Color.FromArgb(254, 243, 199), ForeColor = Color.FromArgb(146, 64, 14), Bounds = new Rectangle(Sc(pad), Sc(582), Sc(cw), Sc(32)) };
            btnUpdate.Click += async (s, e) => await DoUpdate();

            Controls.AddRange(new Control[] {
                lblTitle, lblSlogan, lnkSettings, lnkDiag,
                big, lblStatus, lnkNode, seg, lblModeHint,
                line, lblSubTitle, lblSubTip, txtSub, btnAdd, cbSub, lblSubSummary, lnkRefresh, lnkManage,
                btnUpdate
            });

            // Replaces the tray menu, so its item texts follow the current language.
            BuildTrayMenu();
            ResumeLayout();
            UpdateView();
        }

        private LinkLabel MakeLink(string text, float size)
        {
            return new LinkLabel
            {
                Text = text, AutoSize = true, Font = Theme.F(size),
                LinkColor = Theme.Blue, ActiveLinkColor = Theme.Green, VisitedLinkColor = Theme.Blue,
                LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Theme.Bg
            };
        }

        /// <summary>
        /// The menu is rebuilt with the UI, and the Opening handler below refreshes the toggle text
        /// and mode checks each time it opens.
        /// </summary>
        private void BuildTrayMenu()
        {
            var menu = new ContextMenuStrip { Font = Theme.F(9.5f) };
            menu.Items.Add(L.T("tray_open"), null, (s, e) => ShowMain());
            menu.Items.Add(L.T("diag"), null, (s, e) => { ShowMain(); OpenDiag(); });
            menu.Items.Add(new ToolStripSeparator());
            var mToggle = new ToolStripMenuItem(L.T("start"), null, async (s, e) => await Toggle());
            var mSmart = new ToolStripMenuItem(L.T("mode_smart"), null, async (s, e) => await SetMode(false));
            var mGlobal = new ToolStripMenuItem(L.T("mode_global"), null, async (s, e) => await SetMode(true));
            menu.Items.Add(mToggle); menu.Items.Add(mSmart); menu.Items.Add(mGlobal);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("tray_exit"), null, (s, e) => ExitApp(true));

            // Opening reads State and S.Global at that moment, so the menu is right without being
            // updated on every state change.
            menu.Opening += (s, e) =>
            {
                mToggle.Text = State == ConnState.Off ? L.T("start") : L.T("stop");
                mSmart.Checked = !S.Global;
                mGlobal.Checked = S.Global;
            };
            tray.ContextMenuStrip = menu;
        }

        // ============================================================
        //  Status / View
        // ============================================================

        public void SetStatus(string text, Color color) { statusText = text; statusColor = color; if (lblStatus != null) { lblStatus.Text = text; lblStatus.ForeColor = color; } }

        /// <summary>
        /// Central redraw; it returns early until BuildUI has created the controls.
        /// </summary>
        public void UpdateView()
        {
            if (big == null) return;
            big.State = State;
            switch (State)
            {
                case ConnState.Off: big.MainText = L.T("start"); big.SubText = L.T("start_sub"); break;
                case ConnState.Connecting: big.MainText = L.T("connecting"); big.SubText = ""; break;
                case ConnState.On: big.MainText = L.T("on_short"); big.SubText = L.T("on_sub"); break;
            }
            big.Invalidate();

            lblStatus.Text = statusText;
            lblStatus.ForeColor = statusColor;

            // Shows the pinned node when one is selected. Otherwise, while connected, it shows the
            // node the auto group landed on, and it falls back to a plain "auto" label.
            var cur = Nodes.FirstOrDefault(n => n.Key == S.SelectedKey);
            string nodeName;
            if (cur != null) nodeName = L.T("st_line", LinkParser.CleanName(cur.Name));
            else if (State == ConnState.On && nowNode != "") nodeName = L.T("st_line_auto", LinkParser.CleanName(nowNode));
            else nodeName = L.T("st_line", L.T("node_auto_short"));
            lnkNode.Text = nodeName + "   " + L.T("node_choose");
            // 链接文字长短会变，每次都重新居中
            lnkNode.Left = Math.Max(0, (ClientSize.Width - lnkNode.Width) / 2);

            // Hidden when no nodes exist, since there is nothing to choose from.
            lnkNode.Visible = Nodes.Count > 0;
            seg.Selected = S.Global ? 1 : 0;
            lblModeHint.Text = S.Global ? L.T("mode_global_tip") : L.T("mode_smart_tip");

            // Cheap when nothing changed: FillSubCombo compares a signature first.
            FillSubCombo();
            lblSubSummary.Text = SubSummary();
            lblSubSummary.ForeColor = SubWarning() ? Theme.Amber : Theme.Hint;
            lnkRefresh.Visible = lnkManage.Visible = cbSub.Visible = S.Subs.Count > 0;

            // 更新提示直接显示在首页上
            bool showUpd = pendingUpdate != null && pendingUpdate.IsNewer;
            btnUpdate.Visible = showUpd;
            if (showUpd && btnUpdate.Enabled) btnUpdate.Text = L.T("upd_avail", pendingUpdate.Version);
            // The window grows by 40 design units when the update button is shown: 584 becomes
            // 624.
            int wantH = Sc(showUpd ? 624 : 584);
            if (ClientSize.Height != wantH) ClientSize = new Size(Sc(400), wantH);

            // Red only while On with a dead line; amber while connecting; grey when off.
            var ic = State == ConnState.On ? (lineDead ? iconBad : iconOn) : (State == ConnState.Connecting ? iconBusy : iconOff);
            tray.Icon = ic;
            string tip = L.T(State == ConnState.On ? "tray_on" : "tray_off");
            // NotifyIcon.Text rejects long strings, so a translated tooltip is cut to 63
            // characters.
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        /// <summary>
        /// A source with no URL is the manual source; URL sources show their name, or the URL when
        /// the name is empty.
        /// </summary>
        public static string SubName(Subscription s) { return s.Url == "" ? L.T("sub_manual") : (s.Name != "" ? s.Name : s.Url); }

        /// <summary>
        /// Numbers labels only when names collide: two sources both called "A" become "A (1)" and
        /// "A (2)" in list order.
        /// </summary>
        public string SubLabel(Subscription s)
        {
            string name = SubName(s);
            var same = S.Subs.Where(x => SubName(x) == name).ToList();
            return same.Count <= 1 ? name : name + " (" + (same.IndexOf(s) + 1) + ")";
        }

        /// <summary>
        /// Rebuilding on every UpdateView would reset the open dropdown and fire change events, so
        /// the combo is refilled only when labels or the active id change.
        /// </summary>
        private void FillSubCombo()
        {
            var active = S.ActiveSub;
            string sig = string.Join("\n", S.Subs.Select(SubLabel)) + "|" + (active?.Id);
            if (sig == subComboSig && cbSub.Items.Count == S.Subs.Count) return;
            subComboSig = sig;
            fillingSubs = true;
            cbSub.BeginUpdate();
            cbSub.Items.Clear();
            foreach (var s in S.Subs) cbSub.Items.Add(SubLabel(s));
            // Selects the active source by position, because combo items and S.Subs share one
            // order.
            cbSub.SelectedIndex = active == null ? -1 : S.Subs.IndexOf(active);
            cbSub.EndUpdate();
            fillingSubs = false;
        }

        /// <summary>订阅快到期或流量快用完</summary>
        private bool SubWarning()
        {
            var a = S.ActiveSub; if (a == null) return false;
            // Warns when expiry is under 3 days (259200 seconds) away, or when less than 5 % of
            // traffic is left: with Total 100 and Used 96, 4 is below 100 / 20 = 5.
            return (a.Expire > 0 && a.Expire - Settings.Now < 3 * 86400) || (a.Total > 0 && a.Total - a.Used < a.Total / 20);
        }

        /// <summary>
        /// Builds the summary shown under the combo: node count, traffic left, expiry, plus an
        /// optional second line for warnings.
        /// </summary>
        private string SubSummary()
        {
            var a = S.ActiveSub;
            if (a == null) return L.T("sub_none");
            var parts = new List<string> { L.T("sub_count", Nodes.Count) };
            if (a.Total > 0) parts.Add(L.T("sub_left", SubService.FormatBytes(Math.Max(0, a.Total - a.Used))));
            if (a.Expire > 0)
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(a.Expire).LocalDateTime;
                parts.Add(dt < DateTime.Now ? L.T("sub_expired") : L.T("sub_expire", dt.ToString("yyyy-MM-dd")));
            }
            var s = string.Join(" · ", parts);
            // The "expiring soon" line needs the expiry still in the future; an already expired
            // source shows only its expired tag.
            if (a.Expire > 0 && a.Expire - Settings.Now < 3 * 86400 && a.Expire > Settings.Now) s += "\n" + L.T("sub_soon");
            else if (a.Total > 0 && a.Total - a.Used < a.Total / 20) s += "\n" + L.T("sub_low");
            return s;
        }

        /// <summary>
        /// No-op for null or for the source that is already active.
        /// </summary>
        public async Task UseSub(Subscription sub)
        {
            if (sub == null || sub.Id == S.ActiveSubId) return;
            S.ActiveSubId = sub.Id;
            // Node keys belong to the old source's list, so the pinned node is cleared and the new
            // source starts on auto.
            S.SelectedKey = "";
            S.Save();
            Nodes = S.LoadNodes();
            UpdateView();
            // A live session is rebuilt with the new nodes; when off, the nodes are only reloaded.
            if (State != ConnState.Off) await Reconnect();
        }

        /// <summary>
        /// Offers clipboard content in the empty paste box when the window is activated, but only
        /// when it looks useful.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            try
            {
                if (txtSub == null || txtSub.Text != "" || !Clipboard.ContainsText()) return;
                string clip = Clipboard.GetText().Trim();
                // Skips text already offered and text over 4000 characters.
                if (clip == lastClip || clip.Length > 4000) return;
                lastClip = clip;
                bool isUrl = clip.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || clip.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                bool pasted = LinkParser.LooksLikeLink(clip);
                // 带空格的只认节点链接，别的文字就算了
                if (clip.Contains(" ") && !pasted) return;
                // A URL is offered only while no source exists; node links only while there is no
                // manual source yet.
                if ((isUrl && S.Subs.Count == 0) || (pasted && !S.Subs.Any(x => x.Url == "")))
                {
                    if (S.Subs.Any(x => x.Url == clip)) return;   // 同一个链接不重复弹
                    // Line breaks become spaces for the one-line box; AddSub splits on spaces
                    // again.
                    txtSub.Text = clip.Replace("\r\n", " ").Replace('\n', ' ');
                    ShowSubMsg(L.T("sub_clip"), Theme.Blue);
                }
            }
            catch { }
        }

        /// <summary>
        /// Restores a minimised or hidden window and brings it to the front.
        /// </summary>
        public void ShowMain()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        // ============================================================
        //  连接 / 断开
        // ============================================================

        private async Task Toggle()
        {
            // Any state other than Off stops, so clicking during Connecting cancels the connect.
            if (State == ConnState.Off) await Connect();
            else Disconnect(true);
        }

        /// <summary>
        /// Starts a session from Off. Each await below is followed by a generation or state check,
        /// so a stop or restart made meanwhile wins.
        /// </summary>
        public async Task Connect()
        {
            if (State != ConnState.Off) return;
            // Reloaded so the config uses the nodes on disk, including any the startup fetch has
            // just saved.
            Nodes = S.LoadNodes();
            // With no nodes, the window is shown and focus goes to the paste box for adding a
            // source.
            if (Nodes.Count == 0)
            {
                SetStatus(L.T("err_no_nodes"), Theme.Red);
                UpdateView();
                ShowMain();
                txtSub.Focus();
                return;
            }

            // TUN needs admin rights. If AskAdmin returns true this instance is already exiting;
            // otherwise TUN is switched off for good and a plain proxy connect continues.
            if (S.Tun && !Program.IsAdmin)
            {
                if (AskAdmin("--connect")) return;
                S.Tun = false;
                S.Save();
                SetStatus(L.T("tun_denied"), Theme.Amber);
            }

            // Checked before any state change, so a missing core leaves the state Off with an
            // error.
            if (!File.Exists(CoreRunner.CoreExe))
            {
                SetStatus(L.T("st_fail", L.T("err_core_missing")), Theme.Red);
                UpdateView();
                return;
            }

            int gen = ++connectGen;
            State = ConnState.Connecting;
            nowNode = "";
            SetStatus(L.T("st_connecting"), Theme.Amber);
            UpdateView();

            try
            {
                // Picks the local DNS server off the UI thread; dns.fell marks a fallback server,
                // which is reported in the final status.
                var dns = await Task.Run(() => NetCheck.PickChinaDns());
                if (gen != connectGen) return;
                // Searches upward for free ports: with 7890 preferred and everything free, mixed
                // is 7890, API 7891 and probes 7892 to 7895.
                mixedPort = Net.FindFreePort(S.MixedPort);
                apiPort = Net.FindFreePort(mixedPort + 1);
                probePorts.Clear();
                {
                    int seq = apiPort + 1;
                    for (int i = 0; i < 4; i++) { seq = Net.FindFreePort(seq); probePorts.Add(seq); seq++; }
                }
                // A fresh random secret for each session; the same value goes into the config and
                // into the API client.
                var secret = Guid.NewGuid().ToString("N");

                var cfg = ConfigBuilder.Build(new BuildOptions
                {
                    Nodes = Nodes,
                    SelectedKey = S.SelectedKey,
                    Global = S.Global,
                    Tun = S.Tun && Program.IsAdmin,
                    MixedPort = mixedPort,
                    ApiPort = apiPort,
                    ProbePorts = probePorts.ToList(),
                    ApiSecret = secret,
                    GeositePath = Program.RulePath("geosite-cn.srs"),
                    GeoipPath = Program.RulePath("geoip-cn.srs"),
                    LocalDns = dns.server,
                    AutoSwitch = S.AutoSwitch,
                    Bypass = S.Bypass
                });
                string cfgPath = Path.Combine(Settings.Dir, "config.json");
                // Written to the settings folder on each connect, before the core is started with
                // it.
                File.WriteAllText(cfgPath, Json.Stringify(cfg, true));

                // A Win32Exception while starting the core is turned into a dedicated message;
                // other exceptions reach the catch below unchanged.
                try { Core.Start(cfgPath, Settings.Dir); }
                catch (System.ComponentModel.Win32Exception) { throw new Exception(L.T("err_core_blocked")); }
                Api = new ClashApi(apiPort, secret);

                // Polls up to 60 × 250 ms, about 15 seconds, and stops early if the core process
                // has already ended.
                bool ready = await Task.Run(() =>
                {
                    for (int i = 0; i < 60; i++)
                    {
                        if (!Core.Running) return false;
                        if (Api.Ready()) return true;
                        Thread.Sleep(250);
                    }
                    return false;
                });
                if (gen != connectGen) return;

                // The reason comes from the core's log before the process is stopped.
                if (!ready)
                {
                    string err = LastError();
                    Core.Stop();
                    State = ConnState.Off;
                    SetStatus(L.T("st_fail", err), Theme.Red);
                    UpdateView();
                    return;
                }

                // In TUN mode traffic is captured without the system proxy, so it is set only
                // otherwise.
                if (!S.Tun || !Program.IsAdmin) SystemProxy.Enable(mixedPort);

                // On is set before the reachability test so that the timer, and the stall and node
                // checks, can start; the status still reads "connecting".
                State = ConnState.On;
                S.WasConnected = true;
                S.Save();
                SetStatus(L.T("st_connecting"), Theme.Amber);
                UpdateView();
                nowTimer.Start();

                // 走代理实测一下能不能出去
                bool ok = await Task.Run(() => TestThroughProxy(2));

                if (gen != connectGen || State != ConnState.On) return;
                ResetStall();
                // Without auto-switch and with no pinned node, the fastest node is chosen once and
                // fixed so that it doesn't drift.
                if (ok && !S.AutoSwitch && S.SelectedKey == "") await PinFastest(Api);

                if (gen != connectGen || State != ConnState.On) return;
                // On success, report connected; a failing pinned node falls back to auto when
                // allowed, or keeps a hint; a failing auto setup first checks the clock.
                if (ok)
                    SetStatus(dns.fell ? L.T("dns_fallback", dns.server) : L.T("st_on"), Theme.Green);
                else if (S.SelectedKey != "" && S.AutoSwitch)
                    await FallbackToAuto();
                else if (S.SelectedKey != "")
                    SetStatus(L.T("node_bad_hint"), Theme.Amber);
                else
                {
                    // 线路不通时先看看是不是本机时间偏差太大
                    var clock = await Task.Run(() => NetCheck.ClockOffsetSeconds());
                    if (gen != connectGen || State != ConnState.On) return;
                    if (clock.HasValue && Math.Abs(clock.Value) > 60)
                        SetStatus(L.T("time_bad", (int)Math.Max(1, Math.Round(Math.Abs(clock.Value) / 60))), Theme.Red);
                    else
                        SetStatus(L.T("line_dead_hint"), Theme.Amber);
                }

                // Fills nowNode right away instead of waiting for the first timer tick.
                await RefreshNow();
                UpdateView();
            }
            catch (Exception ex)
            {
                // A superseded connect leaves cleanup to whoever superseded it; otherwise the core
                // and the proxy are reset.
                if (gen != connectGen) return;
                Core.Stop();
                SystemProxy.Restore(mixedPort);
                State = ConnState.Off;
                SetStatus(L.T("st_fail", ex.Message), Theme.Red);
                UpdateView();
            }
        }

        /// <summary>
        /// A port clash gets its own message; otherwise the last FATAL or ERROR line is passed
        /// through Friendly.Error, with a generic fallback.
        /// </summary>
        private string LastError()
        {
            string log = Core.RecentLog;
            if (log.Contains("address already in use") || log.Contains("Only one usage"))
                return L.T("err_port");
            var tail = log.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault(x => x.Contains("FATAL") || x.Contains("ERROR"));
            return tail != null ? Friendly.Error(tail) : L.T("err_core_exit");
        }

        /// <summary>
        /// Blocks, so it is only called inside Task.Run. A positive delay on the "proxy" group
        /// counts as reachable, and failed tries are 1.5 seconds apart.
        /// </summary>
        private bool TestThroughProxy(int tries)
        {
            // Snapshot of Api, so a reconnect replacing the field mid-loop doesn't mix two
            // sessions.
            var api = Api;
            for (int i = 0; i < tries && api != null; i++)
            {
                if (api.Delay("proxy", 8000).Result > 0) return true;
                Thread.Sleep(1500);
            }
            return false;
        }

        /// <summary>
        /// The generation bump cancels any connect in progress. Only a user action clears
        /// WasConnected, so internal restarts still reconnect on the next launch.
        /// </summary>
        public void Disconnect(bool userAction)
        {
            connectGen++;
            nowTimer.Stop();
            Core.Stop();
            SystemProxy.Restore(mixedPort);
            State = ConnState.Off;
            nowNode = "";
            lineDead = false;
            if (userAction) { S.WasConnected = false; S.Save(); }
            SetStatus(Nodes.Count == 0 ? L.T("st_nosub") : L.T("st_off"), Theme.Hint);
            UpdateView();
        }

        /// <summary>
        /// When off it only reloads nodes; when on or connecting it tears down and starts fresh
        /// with the current settings.
        /// </summary>
        public async Task Reconnect()
        {
            if (State == ConnState.Off)
            {
                // 没连着：只重新读一遍节点
                Nodes = S.LoadNodes();
                UpdateView();
                return;
            }
            Disconnect(false);
            await Connect();
        }

        // ============================================================
        //  进程掉了 & 唤醒
        // ============================================================

        private async void OnCoreExited(string reason)
        {
            if (State == ConnState.Off) return;
            bool wasOn = State == ConnState.On;
            // Read before anything else, while the core's recent log still explains the exit.
            string err = LastError();
            // Cancels any Connect that is still waiting for this core.
            connectGen++;
            nowTimer.Stop();
            SystemProxy.Restore(mixedPort);
            State = ConnState.Off;

            if (wasOn && Settings.Now - lastAutoReconnect > 60)
            {
                lastAutoReconnect = Settings.Now;
                int gen = connectGen;
                SetStatus(L.T("st_reconnecting"), Theme.Amber);
                UpdateView();
                // After the 1.5-second pause, it reconnects only if no other action has changed
                // the state or the generation meanwhile.
                await Task.Delay(1500);
                if (State == ConnState.Off && connectGen == gen && !exiting) await Connect();
            }
            else
            {
                SetStatus(L.T("st_fail", err), Theme.Red);
                UpdateView();
            }
        }

        /// <summary>
        /// Waits 5 seconds after resume for the network to return, then reconnects only if two
        /// proxy tests fail.
        /// </summary>
        private async Task CheckAfterResume()
        {
            if (State != ConnState.On) return;
            await Task.Delay(5000);
            if (State != ConnState.On) return;
            bool ok = await Task.Run(() => TestThroughProxy(2));
            if (!ok && State == ConnState.On)
            {
                SetStatus(L.T("st_reconnecting"), Theme.Amber);
                await Reconnect();
            }
        }

        // ============================================================
        //  轮询 · 测速 · 选节点
        // ============================================================

        private async Task FallbackToAuto()
        {
            S.SelectedKey = "";
            S.Save();
            var api = Api;
            if (api != null) await Task.Run(() => { try { api.Select("auto"); } catch { } });
            SetStatus(L.T("node_fallback"), Theme.Amber);
            if (!Visible) tray.ShowBalloonTip(5000, L.T("app"), L.T("node_fallback"), ToolTipIcon.Info);
            UpdateView();
        }

        /// <summary>
        /// Starts stall tracking from scratch: no byte sample, current error count as baseline,
        /// 30-second limit.
        /// </summary>
        private void ResetStall()
        {
            lastDown = -1;
            lastErrors = Core.ErrorCount;
            stallSec = 0; stallLimit = 30; deadFails = 0; lineDead = false;
        }

        /// <summary>
        /// 代理是不是真的在过流量：流量涨了就是，内核报错了就直接测一次。
        /// </summary>
        private async Task CheckStall(ClashApi api)
        {
            var (conns, down) = await Task.Run(() => api.Traffic());
            // A negative connection count means the traffic query failed; it also returns if the
            // session changed during the query.
            if (State != ConnState.On || api != Api || conns < 0) return;
            bool gained = lastDown >= 0 && down > lastDown;
            lastDown = down;
            int errs = Core.ErrorCount;
            // New core errors force an immediate test, but only if no test has succeeded in the
            // last 300 seconds.
            bool logError = errs > lastErrors && Settings.Now - lastOkTest > 300;
            lastErrors = errs;
            // Growing downloads, or no connections and no new errors, means the line is fine or
            // idle; a marked dead line is cleared as soon as growth is seen.
            if (gained || (conns == 0 && !logError))
            {
                // 没访问网站就没东西过流量，不算挂
                stallSec = 0; stallLimit = 30;
                if (gained && lineDead) LineRecovered();
                return;
            }
            // With limit 30, two stalled checks trigger a test; after a good test the limit is
            // 300, which is twenty checks.
            stallSec += 15;
            if (!logError && stallSec < stallLimit) return;
            stallSec = 0;
            bool works = await Task.Run(() => api.Delay("proxy", 8000).Result > 0);
            if (State != ConnState.On || api != Api) return;
            if (works)
            {
                deadFails = 0;
                stallLimit = 300;   // 这条线没问题，不用频繁复查
                lastOkTest = Settings.Now;
                if (lineDead) LineRecovered();
            }
            else
            {
                stallLimit = 30;    // 没通就尽快再确认
                // One failure only shortens the wait. The second failure in a row acts, unless the
                // line is already marked dead.
                if (++deadFails < 2 || lineDead) return;   // 防卡顿误判
                deadFails = 0;
                await OnLineDead(api);
            }
        }

        /// <summary>
        /// With auto-switch, it unpins, retests the auto group and reports the node it picked;
        /// without, it marks the line dead and warns through the tray.
        /// </summary>
        private async Task OnLineDead(ClashApi api)
        {
            if (S.AutoSwitch)
            {
                if (S.SelectedKey != "")
                {
                    S.SelectedKey = "";
                    S.Save();
                    await Task.Run(() => { try { api.Select("auto"); } catch { } });
                }
                // Retests off the UI thread; the session check afterwards drops results that
                // belong to an older core.
                await Task.Run(() => api.RetestAuto());
                if (State != ConnState.On || api != Api) return;
                string best = await Task.Run(() => api.Now("auto"));
                nowNode = best;
                string msg = L.T("dead_switched", LinkParser.CleanName(best));
                SetStatus(msg, Theme.Amber);
                if (!Visible) tray.ShowBalloonTip(5000, L.T("app"), msg, ToolTipIcon.Info);
                UpdateView();
            }
            else
            {
                lineDead = true;
                SetStatus(L.T("dead_status"), Theme.Red);
                tray.ShowBalloonTip(8000, L.T("app"), L.T("dead_notify"), ToolTipIcon.Warning);
                UpdateView();
            }
        }

        /// <summary>
        /// Called from CheckStall when traffic grows or a test passes while the line was marked
        /// dead.
        /// </summary>
        private void LineRecovered()
        {
            lineDead = false;
            SetStatus(L.T("dead_recovered"), Theme.Green);
            UpdateView();
        }

        /// <summary>连上后自动挑一次最快的并固定下来</summary>
        private async Task PinFastest(ClashApi api)
        {
            await Task.Run(() => api.RetestAuto());
            if (State != ConnState.On || api != Api) return;
            string best = await Task.Run(() => api.Now("auto"));
            if (best == "") return;
            await Task.Run(() => { try { api.Select(best); } catch { } });
            nowNode = best;
            UpdateView();
        }

        /// <summary>
        /// Timer body. Every 20th tick checks the system proxy, every 5th runs the stall check, and
        /// each tick refreshes the displayed node.
        /// </summary>
        private async Task RefreshNow()
        {
            if (State != ConnState.On || Api == null) return;
            var api = Api;

            // Skipped in TUN mode. If another program took over the system proxy, it is re-claimed
            // at most every 300 seconds, but the warning is shown on each check.
            if (++nowTicks % 20 == 0 && !(S.Tun && Program.IsAdmin) && !SystemProxy.IsOurs(mixedPort))
            {
                if (Settings.Now - lastProxyFix > 300) { lastProxyFix = Settings.Now; SystemProxy.Enable(mixedPort); }
                SetStatus(L.T("fe_proxy_taken"), Theme.Amber);
                UpdateView();
            }
            if (nowTicks % 5 == 0 && !checkBusy)
            {
                checkBusy = true;
                try { await CheckStall(api); } finally { checkBusy = false; }
            }

            // When the "proxy" group points at "auto", the auto group is asked for the node it
            // chose.
            string now = await Task.Run(() =>
            {
                string n = api.Now("proxy");
                return n == "auto" ? api.Now("auto") : n;
            });
            if (State != ConnState.On) return;
            // An empty answer keeps the last known node instead of blanking the label.
            if (now != "" && now != nowNode) { nowNode = now; UpdateView(); }
        }

        // ============================================================
        //  模式 / 节点
        // ============================================================

        private async Task SetMode(bool global)
        {
            if (S.Global == global) { UpdateView(); return; }
            S.Global = global;
            S.Save();
            UpdateView();
            await Reconnect();
        }

        /// <summary>
        /// Switches the node on a live core through the API without a restart; an empty key means
        /// auto.
        /// </summary>
        public async Task ChooseNode(string key)
        {
            S.SelectedKey = key;
            S.Save();
            // A connect in progress is restarted so it picks up the new key.
            if (State == ConnState.Connecting) { await Reconnect(); return; }
            if (State == ConnState.On && Api != null)
            {
                var n = Nodes.FirstOrDefault(x => x.Key == key);
                // A key no longer in the list selects the auto group.
                string tag = n != null ? n.Tag : "auto";
                var api = Api;
                bool done = await Task.Run(() =>
                {
                    try { api.Select(tag); return true; }
                    catch { return false; }
                });
                // If the API refuses the switch, the whole session is rebuilt.
                if (!done) { await Reconnect(); return; }

                SetStatus(L.T("st_connecting"), Theme.Amber);
                UpdateView();
                // Only one test here, so picking a node gives quick feedback.
                bool works = await Task.Run(() => TestThroughProxy(1));
                if (State != ConnState.On) return;
                // 指定的节点不通就退回自动
                if (!works && key != "" && S.AutoSwitch) { await FallbackToAuto(); return; }
                if (works) ResetStall();
                // Choosing auto without auto-switch pins the fastest node, as Connect does.
                if (works && key == "" && !S.AutoSwitch) await PinFastest(api);
                SetStatus(works ? L.T("st_on") : L.T("st_on_slow"), works ? Theme.Green : Theme.Amber);
                await RefreshNow();
            }
            UpdateView();
        }

        /// <summary>
        /// Returns true only when an elevated copy was launched; this instance then disconnects and
        /// exits.
        /// </summary>
        public bool AskAdmin(string args)
        {
            if (MessageBox.Show(this, L.T("tun_ask"), L.T("app"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return false;
            if (!Program.RelaunchAsAdmin(args)) return false;
            Disconnect(false);
            ExitApp(true);
            return true;
        }

        // ============================================================
        //  订阅
        // ============================================================

        private async Task AddSub()
        {
            string raw = txtSub.Text.Trim();
            if (raw == "") { txtSub.Focus(); return; }

            // 框里可以贴 URL、节点链接，或者两样混在一起——有用的能认出来就够了，
            // 不要求用户回忆"这格到底填什么"。
            string[] tokens = raw.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A token counts as a URL only by its scheme prefix; its content is checked after the
            // fetch.
            var urls = tokens.Where(p => p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToList();
            var links = tokens.Where(LinkParser.LooksLikeLink).ToList();
            if (urls.Count == 0 && links.Count == 0)
            {
                // A whole base64 block contains no link prefix. If it parses, the raw text is
                // passed on as the link list.
                // Stored decoded, so the block still reads when appended to plain links.
                if (LinkParser.ParseContent(raw).Nodes.Count > 0) links = (LinkParser.TryBase64(raw.Replace(" ", "")) ?? raw).Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();   // 纯 base64 整块节点
                else { ShowSubMsg(L.T("sub_bad"), Theme.Red); return; }
            }

            // Disabled during the fetches so Enter or a click can't start a second add.
            btnAdd.Enabled = false;
            int added = 0, skipped = 0;
            var errors = new List<string>();
            try
            {
                foreach (var url in urls)
                {
                    // A URL that is already a source is skipped with a duplicate note.
                    if (S.Subs.Any(x => x.Url == url)) { errors.Add(L.T("sub_dup")); continue; }
                    ShowSubMsg(L.T("sub_adding"), Theme.Amber);
                    try
                    {
                        // While connected, the fetch goes through the core's own proxy port; 0
                        // means a direct fetch.
                        int port = State == ConnState.On ? mixedPort : 0;
                        var r = await Task.Run(() => SubService.Fetch(url, port));
                        var parsed = LinkParser.ParseContent(r.Content);
                        // A source with no usable nodes is not added at all.
                        if (parsed.Nodes.Count == 0) { errors.Add(L.T("sub_empty")); continue; }

                        var sub = new Subscription
                        {
                            Url = url,
                            Name = r.Name,
                            UpdatedAt = Settings.Now,
                            Used = r.Used,
                            Total = r.Total,
                            Expire = r.Expire,
                            Count = parsed.Nodes.Count
                        };
                        // The content file is written before the source is added, so LoadNodes
                        // finds it.
                        SaveSubContent(sub.Id, r.Content);
                        S.Subs.Add(sub);
                        S.ActiveSubId = sub.Id;
                        S.SelectedKey = "";
                        added += parsed.Nodes.Count;
                        skipped += parsed.Skipped;
                    }
                    catch (Exception ex) { errors.Add(L.T("sub_fail", Net.Friendly(ex))); }
                }

                if (links.Count > 0)
                {
                    var parsed = LinkParser.ParseContent(string.Join("\n", links));
                    if (parsed.Nodes.Count == 0) errors.Add(L.T("sub_empty"));
                    else
                    {
                        // Links accumulate in one manual source that refreshes skip, since it has
                        // no URL.
                        var sub = S.Subs.FirstOrDefault(x => x.Url == "");
                        if (sub == null)
                        {
                            // 专门有个"手动添加"的源：这些节点不归机场管，也不会被刷新冲掉
                            sub = new Subscription { Name = L.T("sub_manual") };
                            S.Subs.Add(sub);
                        }
                        string file = Settings.SubFile(sub.Id);
                        // New links are appended to the existing manual file, so earlier manual
                        // nodes are kept.
                        string old = File.Exists(file) ? File.ReadAllText(file) : "";
                        SaveSubContent(sub.Id, old + string.Join("\n", links) + "\n");
                        // Counts the whole file after appending, not just the new links.
                        sub.Count = LinkParser.ParseContent(File.ReadAllText(file)).Nodes.Count;
                        sub.UpdatedAt = Settings.Now;
                        S.ActiveSubId = sub.Id;
                        S.SelectedKey = "";
                        added += parsed.Nodes.Count;
                        skipped += parsed.Skipped;
                    }
                }
                // One save covers every source added in this call.
                S.Save();
            }
            finally { btnAdd.Enabled = true; }

            // Any success clears the box, reloads nodes and reports counts with only the first
            // error; if nothing succeeded, the first error is shown.
            if (added > 0)
            {
                txtSub.Text = "";
                Nodes = S.LoadNodes();
                if (State == ConnState.Off) SetStatus(L.T("st_off"), Theme.Hint);
                UpdateView();

                string msg = L.T("sub_added", added) + (skipped > 0 ? L.T("sub_skipped", skipped) : "");
                if (errors.Count > 0) msg += "\n" + errors[0];
                ShowSubMsg(msg, Theme.Green);

                // A live session is rebuilt so the new nodes reach the core.
                if (State == ConnState.On) await Reconnect();
            }
            else
            {
                ShowSubMsg(errors.FirstOrDefault() ?? L.T("sub_empty"), Theme.Red);
            }
        }

        /// <summary>
        /// Creates the folder first, so the first source works on a fresh install.
        /// </summary>
        private static void SaveSubContent(string id, string content)
        {
            string file = Settings.SubFile(id);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        /// <summary>
        /// Shows a message in the summary label for 8 seconds, then restores the summary unless a
        /// newer message replaced it or the form is gone.
        /// </summary>
        private async void ShowSubMsg(string msg, Color color)
        {
            int gen = ++msgGen;
            lblSubSummary.Text = msg;
            lblSubSummary.ForeColor = color;
            await Task.Delay(8000);
            if (gen != msgGen || IsDisposed) return;
            lblSubSummary.ForeColor = Theme.Hint;
            lblSubSummary.Text = SubSummary();
        }

        /// <summary>看得出"换了节点"，不只看得出"换了订阅"。</summary>
        private static string Fingerprint(List<Node> nodes)
        {
            return string.Join("\n", nodes.Select(n => n.Key + "=" + Json.Stringify(n.Outbound, false)));
        }

        /// <returns>节点列表变没变</returns>
        public async Task<bool> RefreshSubs(bool silent)
        {
            if (busySubs) return false;
            var urls = S.Subs.Where(x => x.Url != "").ToList();
            if (urls.Count == 0) return false;
            busySubs = true;
            if (!silent) ShowSubMsg(L.T("sub_adding"), Theme.Amber);
            // Captured before fetching, so the comparison sees both old and new files.
            var oldNodes = S.LoadNodes();
            var oldPrint = Fingerprint(oldNodes);
            var errors = new List<string>();
            try
            {
                foreach (var sub in urls)
                {
                    try
                    {
                        int port = State == ConnState.On ? mixedPort : 0;
                        var r = await Task.Run(() => SubService.Fetch(sub.Url, port));
                        var parsed = LinkParser.ParseContent(r.Content);
                        if (parsed.Nodes.Count == 0) { errors.Add(sub.Name + "：" + L.T("sub_empty")); continue; }

                        SaveSubContent(sub.Id, r.Content);
                        sub.UpdatedAt = Settings.Now;
                        sub.Count = parsed.Nodes.Count;
                        sub.Used = r.Used;
                        sub.Total = r.Total;
                        sub.Expire = r.Expire;
                        sub.IntervalHours = r.IntervalHours;
                        // Takes the server's name only when the stored name is empty or is just
                        // the URL host, so a name the user set is kept.
                        if (!string.IsNullOrEmpty(r.Name) && (sub.Name == "" || sub.Name == SafeHost(sub.Url)))
                            sub.Name = r.Name;
                    }
                    catch (Exception ex) { errors.Add(sub.Name + "：" + Net.Friendly(ex)); }
                }
                S.Save();
            }
            finally { busySubs = false; }

            // Recorded for OnStartup, which retries through the proxy once connected.
            lastRefreshFailed = errors.Count > 0;
            var newNodes = S.LoadNodes();
            bool changed = Fingerprint(newNodes) != oldPrint;
            Nodes = newNodes;
            UpdateView();

            string diffMsg = null;
            // Counts keys that appeared and disappeared: old {a, b} and new {b, c} give 1 added
            // and 1 removed. Zero of both means only server details changed.
            if (changed)
            {
                var oldKeys = new HashSet<string>(oldNodes.Select(n => n.Key));
                var newKeys = new HashSet<string>(newNodes.Select(n => n.Key));
                int added = newKeys.Count(k => !oldKeys.Contains(k));
                int removed = oldKeys.Count(k => !newKeys.Contains(k));
                diffMsg = added + removed > 0
                    ? L.T("sub_changed", added, removed)
                    : L.T("sub_changed2");
                if (!Visible) tray.ShowBalloonTip(5000, L.T("app"), diffMsg, ToolTipIcon.Info);
            }

            // Loud refreshes report errors or results; silent ones speak up only when the list
            // changed.
            if (!silent)
            {
                if (errors.Count > 0) ShowSubMsg(L.T("sub_fail", errors[0]), Theme.Red);
                else ShowSubMsg(diffMsg ?? L.T("sub_added", Nodes.Count), Theme.Green);
            }
            else if (diffMsg != null) ShowSubMsg(diffMsg, Theme.Green);

            // 只有订阅真的变了才重连：不变的情况下重连只会多断一次。
            if (changed && State == ConnState.On) await Reconnect();
            return changed;
        }

        /// <summary>
        /// Returns an empty host for a URL Uri cannot parse, so the name comparison still works.
        /// </summary>
        private static string SafeHost(string url)
        {
            try { return new Uri(url).Host; } catch { return ""; }
        }

        /// <summary>
        /// Deleting the active source clears the selection. An empty list disconnects as a user
        /// action; otherwise a live session is rebuilt.
        /// </summary>
        public async Task DeleteSub(Subscription sub)
        {
            S.Subs.Remove(sub);
            if (S.ActiveSubId == sub.Id) { S.ActiveSubId = ""; S.SelectedKey = ""; }
            try { File.Delete(Settings.SubFile(sub.Id)); } catch { }
            S.Save();
            Nodes = S.LoadNodes();
            if (Nodes.Count == 0 && State != ConnState.Off) Disconnect(true);
            else if (State == ConnState.On) await Reconnect();
            if (State == ConnState.Off) SetStatus(Nodes.Count == 0 ? L.T("st_nosub") : L.T("st_off"), Theme.Hint);
            UpdateView();
        }

        // ============================================================
        //  更新
        // ============================================================

        public async Task<string> CheckUpdate(bool silent)
        {
            if (checkingUpdate) return L.T("upd_checking");
            checkingUpdate = true;
            try
            {
                int port = State == ConnState.On ? mixedPort : 0;
                var info = await Task.Run(() => Updater.Check(port));
                S.LastUpdateCheck = Settings.Now;
                S.Save();
                // Rule-file update failures are swallowed. Changed rules restart a live session
                // only in smart mode.
                bool rulesChanged = await Task.Run(() => { try { return Updater.UpdateRules(info, port); } catch { return false; } });
                if (rulesChanged && State == ConnState.On && !S.Global) await Reconnect();
                pendingUpdate = info;
                UpdateView();
                if (info.IsNewer)
                {
                    // The tray balloon is for silent checks while hidden; interactive callers show
                    // the returned text.
                    if (!Visible && silent)
                        tray.ShowBalloonTip(5000, L.T("app"), L.T("upd_avail", info.Version), ToolTipIcon.Info);
                    return L.T("upd_avail", info.Version);
                }
                return L.T("upd_latest");
            }
            catch (Exception ex) { return L.T("upd_fail", Net.Friendly(ex)); }
            finally { checkingUpdate = false; }
        }

        /// <summary>
        /// Downloads the pending update, disconnects, applies it and restarts; the restart
        /// arguments ask to reconnect if a session was live.
        /// </summary>
        public async Task DoUpdate()
        {
            var info = pendingUpdate;
            if (info == null || !info.IsNewer) return;
            if (MessageBox.Show(this, L.T("upd_ask", info.Version, info.Notes),
                L.T("app"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;

            btnUpdate.Enabled = false;
            try
            {
                // The callback runs on the download's thread, so the button text is updated
                // through BeginInvoke.
                var progress = new Action<int>(pct =>
                    BeginInvoke((Action)(() => btnUpdate.Text = L.T("upd_downloading", pct))));
                int port = State == ConnState.On ? mixedPort : 0;
                string file = await Task.Run(() => Updater.Download(info, port, progress));
                // Set only after the download, so a failed download leaves the session untouched.
                wasOnForUpdate = State != ConnState.Off;
                Disconnect(false);
                Updater.Apply(file);
                Updater.Restart("--wait --updated" + (wasOnForUpdate ? " --connect" : ""));
                ExitApp(true);
            }
            catch (Exception ex)
            {
                btnUpdate.Enabled = true;
                btnUpdate.Text = L.T("upd_fail", Net.Friendly(ex));
                // Reconnects after a failure only if the update had taken the session down.
                if (wasOnForUpdate && State == ConnState.Off)
                {
                    // 更新没成功就把刚断开的连接接回去
                    wasOnForUpdate = false;
                    await Connect();
                }
            }
        }

        // ============================================================
        //  窗口
        // ============================================================

        private void OpenNodes()
        {
            using (var dlg = new NodeForm(this)) dlg.ShowDialog(this);
        }

        /// <summary>
        /// The bypass list is compared before and after the dialog, and only a real change rebuilds
        /// a live session.
        /// </summary>
        public async void OpenBypass()
        {
            string before = string.Join("|", S.Bypass);
            using (var dlg = new BypassForm(this)) dlg.ShowDialog();
            if (string.Join("|", S.Bypass) != before && State != ConnState.Off) await Reconnect();
        }

        public void OpenDiag()
        {
            using (var dlg = new DiagForm(this)) dlg.ShowDialog(this);
        }

        private void OpenSubs()
        {
            using (var dlg = new SubsForm(this)) dlg.ShowDialog(this);
            UpdateView();
        }

        /// <summary>
        /// A language change rebuilds the whole UI.
        /// </summary>
        private void OpenSettings()
        {
            string before = L.Current;
            using (var dlg = new SettingsForm(this)) dlg.ShowDialog(this);
            // 换了语言就把整套界面重建一遍
            if (L.Current != before) LanguageChanged();
        }

        /// <summary>把整套界面按当前语言重建。</summary>
        public void LanguageChanged()
        {
            // Every control is recreated, and statuses for Off and On are rewritten in the new
            // language; a Connecting status keeps its cached text.
            BuildUI();
            if (State == ConnState.Off) SetStatus(Nodes.Count == 0 ? L.T("st_nosub") : L.T("st_off"), Theme.Hint);
            else if (State == ConnState.On) SetStatus(L.T("st_on"), Theme.Green);
            UpdateView();
        }

        /// <summary>
        /// Closing by the user only hides the window and shows the tray hint once; closes for other
        /// reasons stop the core and the proxy.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 关掉窗口只是"藏起来"，连接继续开着
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!S.TrayHintShown)
                {
                    tray.ShowBalloonTip(5000, L.T("app"), L.T("tray_hint"), ToolTipIcon.Info);
                    S.TrayHintShown = true;
                    S.Save();
                }
                return;
            }
            Cleanup();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Also run when the session ends, so the system proxy isn't left pointing at a stopped
        /// port.
        /// </summary>
        private void Cleanup()
        {
            try { Core.Stop(); } catch { }
            SystemProxy.Restore(mixedPort);
            if (tray != null) tray.Visible = false;
        }

        /// <summary>退出。重启时不抹掉"刚连着的"这件事（keepConnected）。</summary>
        public void ExitApp(bool keepConnectedFlag = true)
        {
            // Set before Cleanup, so the core's exit is not taken for a crash and does not trigger
            // a reconnect.
            exiting = true;
            Cleanup();
            if (!keepConnectedFlag) { S.WasConnected = false; S.Save(); }
            Application.Exit();
        }

        /// <summary>
        /// The timers and the tray icon are not in Controls, so they are disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tray?.Dispose();
                nowTimer.Dispose();
                hourly.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
