/*
 * Builds the settings dialog top to bottom, with a running y offset in 96-DPI units. Each control
 * saves its setting as soon as it changes; the TUN and auto-switch toggles also reconnect. It also
 * holds the bypass count, language choice, update check and log viewer.
 */
using System;
using System.Windows.Forms;
using FeiTi.Core;
using FeiTi.Win;

namespace FeiTi.UI {
    public class SettingsForm : BaseDialog {
        private readonly MainForm main;

        public SettingsForm(MainForm m) : base(SettingsTitle(), 420, 612) {
            main = m;
            var s = main.S;
            // Each section adds its own height to y: 92, 78, 78, 70, 52, 14 and 110. The close
            // button uses a fixed y of 566 instead.
            int y = 16;

            var tTun = new Toggle { Checked = s.Tun, Location = new System.Drawing.Point(Sc(20), Sc(y + 2)), Size = new System.Drawing.Size(Sc(44), Sc(24)) };
            Controls.Add(tTun);
            Title(L.T("tun"), 72, y);
            Hint(L.T("tun_tip"), 74, y + 26, 330, 50);
            tTun.CheckedChanged += async (o, e) => {
                if (tTun.Checked && !Program.IsAdmin) {
                    // 真正生效要以管理员身份重启；用户不同意就回退开关。
                    s.Tun = true; s.Save();
                    if (main.AskAdmin(main.State == ConnState.Off ? "" : "--connect")) return;
                    s.Tun = false; s.Save(); tTun.Checked = false;
                } else {
                    s.Tun = tTun.Checked; s.Save();
                    await main.Reconnect();
                }
            };
            y += 92;

            var tAuto = new Toggle { Checked = s.AutoStart, Location = new System.Drawing.Point(Sc(20), Sc(y + 2)), Size = new System.Drawing.Size(Sc(44), Sc(24)) };
            Controls.Add(tAuto);
            Title(L.T("autostart"), 72, y);
            Hint(L.T("autostart_tip"), 74, y + 26, 330, 36);
            // Registers or removes auto start right away, not at the next launch.
            tAuto.CheckedChanged += (o, e) => { s.AutoStart = tAuto.Checked; s.Save(); Program.SetAutoStart(s.AutoStart); };
            y += 78;

            var tSw = new Toggle { Checked = s.AutoSwitch, Location = new System.Drawing.Point(Sc(20), Sc(y + 2)), Size = new System.Drawing.Size(Sc(44), Sc(24)) };
            Controls.Add(tSw);
            Title(L.T("as_title"), 72, y);
            Hint(L.T("as_tip"), 74, y + 26, 330, 46);
            tSw.CheckedChanged += async (o, e) => { s.AutoSwitch = tSw.Checked; s.Save(); await main.Reconnect(); };
            y += 78;

            Title(L.T("bp_title"), 18, y);
            var bpCount = Hint(L.T("bp_tip") + "\n" + L.T("bp_count", s.Bypass.Count), 20, y + 26, 270, 36);
            var btnBp = Btn(L.T("bp_manage"), false, 300, y + 4, 100);
            btnBp.Click += (o, e) => {
                main.OpenBypass();
                // Re-reads the bypass count after OpenBypass returns, so the label reflects edits
                // made there.
                bpCount.Text = L.T("bp_tip") + "\n" + L.T("bp_count", s.Bypass.Count);
            };
            y += 70;

            Title(L.T("language"), 18, y + 2);
            var cb = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.F(9.5F),
                Bounds = new System.Drawing.Rectangle(Sc(140), Sc(y), Sc(180), Sc(28))
            };
            cb.Items.AddRange(L.LangNames);
            // The index is set before the handler is attached, so the initial selection neither
            // saves nor closes. If the current language is not in the list, IndexOf gives −1 and
            // nothing is selected.
            cb.SelectedIndex = Array.IndexOf(L.Langs, L.Current);
            cb.SelectedIndexChanged += (o, e) => {
                // Saves and applies the new language, then closes, because this dialog's texts
                // were built in the old language.
                s.Lang = L.Langs[cb.SelectedIndex]; s.Save(); L.Set(s.Lang);
                Close();
            };
            Controls.Add(cb);
            y += 52;

            // —— 关于 ——
            Controls.Add(new Label { BackColor = Theme.Line, Bounds = new System.Drawing.Rectangle(Sc(20), Sc(y), Sc(380), 1) });
            y += 14;
            Title(L.T("version", Program.Version), 18, y);
            var updStatus = Hint("", 20, y + 64, 380, 36);
            var bUpd = Btn(L.T("upd_check"), false, 20, y + 28, 130);
            bUpd.Click += async (o, e) => {
                bUpd.Enabled = false;
                updStatus.Text = L.T("upd_checking");
                var msg = await main.CheckUpdate(false);
                // The dialog may have closed during the update check. The status and button are
                // left alone in that case.
                if (IsDisposed) return;
                updStatus.Text = msg;
                bUpd.Enabled = true;
            };
            var bLog = Btn(L.T("log"), false, 160, y + 28, 100);
            // Shows the log modally over this dialog; using disposes it after it closes.
            bLog.Click += (o, e) => { using (var f = new LogForm(main)) f.ShowDialog(this); };
            y += 110;

            var btnClose = Btn(L.T("close"), true, 310, 566, 90);
            btnClose.Click += (o, e) => Close();
            CancelButton = btnClose;
        }

        /// <summary>
        /// Static because it runs as a base-constructor argument, before the instance exists.
        /// </summary>
        private static string SettingsTitle() { return L.T("settings"); }
    }
}
