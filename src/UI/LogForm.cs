/*
 * Shows a header line plus the masked recent log, then keeps appending masked lines while the
 * window is open. It does this by subscribing to the core's LogLine event in the constructor and
 * removing that handler in OnFormClosed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FeiTi.Core;
using FeiTi.Win;

namespace FeiTi.UI {
    public class LogForm : BaseDialog {
        private readonly MainForm main;
        private readonly TextBox box;
        private readonly Action<string> onLine;

        public LogForm(MainForm m) : base(L.T("log"), 640, 420) {
            main = m;
            Hint(L.T("log_tip"), 16, 10, 600, 20);
            box = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                BackColor = Color.White, Font = new Font("Consolas", 9F),
                Bounds = new Rectangle(Sc(16), Sc(34), Sc(608), Sc(330))
            };
            Controls.Add(box);
            box.Text = $"FeiTi {Program.Version} | {Environment.OSVersion} | admin={Program.IsAdmin}{Environment.NewLine}"
                       + Friendly.Mask(main.Core.RecentLog);
            var btnCopy = Btn(L.T("copy_masked"), false, 16, 374, 180);
            // The box already holds masked text, so the copy needs no further masking.
            btnCopy.Click += (o, e) => { try { Clipboard.SetText(box.Text); } catch { } };
            var btnClose = Btn(L.T("close"), true, 534, 374, 90);
            btnClose.Click += (o, e) => Close();
            CancelButton = btnClose;

            // 窗口开着时实时追加新日志；关闭时取消订阅，否则泄漏。
            onLine = line => {
                try {
                    // BeginInvoke queues the append on the form's UI thread. If the form has no
                    // handle or is already disposed, the exception is swallowed and the line is
                    // dropped.
                    BeginInvoke((Action)(() => {
                        box.AppendText(Environment.NewLine + Friendly.Mask(line));
                    }));
                } catch { }
            };
            main.Core.LogLine += onLine;
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Moves the caret to the end so the newest lines are visible on open.
            box.SelectionStart = box.TextLength; box.ScrollToCaret();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            main.Core.LogLine -= onLine;
            base.OnFormClosed(e);
        }
    }
}
