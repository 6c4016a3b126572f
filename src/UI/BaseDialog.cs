/*
 * Gives every dialog the same base window: a fixed-size dialog with no maximize or minimize
 * button, centered on its parent, with shared theme font and colors. Layout numbers are written
 * for 96 DPI and scaled to the real screen. Subclasses call the helpers Title, Hint, Btn and List.
 * Each helper scales its position, adds the control to the form and returns it, so callers only
 * wire up events.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FeiTi.Core;
using FeiTi.Win;

namespace FeiTi.UI {
    /// <summary>
    /// 所有对话框的公共底座：按 DPI 缩放，统一字体、配色与常用控件的创建。
    /// </summary>
    public class BaseDialog : Form {
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96. For example, 144 DPI gives 1.5. Every layout
        /// number passes through Sc.
        /// </summary>
        protected float scale = 1f;
        protected readonly ToolTip tip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300 };

        public BaseDialog(string title, int w, int h) {
            using (var g = CreateGraphics()) {
                scale = g.DpiX / 96f;
            }
            // Turns off WinForms auto-scaling, so sizes already scaled by Sc are not scaled a
            // second time.
            AutoScaleMode = AutoScaleMode.None;
            Text = title;
            Font = Theme.F(9.5F, FontStyle.Regular);
            BackColor = Theme.Bg;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // With scale 1.5, a 460×460 request becomes a 690×690 client area.
            ClientSize = new Size(Sc(w), Sc(h));
            // If the icon cannot be extracted, the error is swallowed and the dialog opens with
            // its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }

        protected int Sc(float v) {
            // Math.Round rounds halves to even. For example, 9 at scale 1.5 is 13.5, which becomes
            // 14; 32 at 1.25 gives exactly 40.
            return (int)Math.Round(v * scale);
        }

        protected Label Title(string text, int x, int y) {
            var lbl = new Label {
                Text = text, Font = Theme.F(11F, FontStyle.Bold), ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(Sc(x), Sc(y))
            };
            Controls.Add(lbl);
            return lbl;
        }

        protected Label Hint(string text, int x, int y, int w, int h) {
            var lbl = new Label {
                Text = text, Font = Theme.F(8.5F, FontStyle.Regular), ForeColor = Theme.Hint,
                AutoSize = false, Bounds = new Rectangle(Sc(x), Sc(y), Sc(w), Sc(h))
            };
            Controls.Add(lbl);
            return lbl;
        }

        protected FlatBtn Btn(string text, bool primary, int x, int y, int w) {
            var btn = new FlatBtn(primary) {
                Text = text, Font = Theme.F(9.5F, primary ? FontStyle.Bold : FontStyle.Regular),
                Bounds = new Rectangle(Sc(x), Sc(y), Sc(w), Sc(32))
            };
            Controls.Add(btn);
            return btn;
        }

        protected ListView List(int x, int y, int w, int h) {
            var lv = new ListView {
                View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = Theme.F(9.5F, FontStyle.Regular),
                Bounds = new Rectangle(Sc(x), Sc(y), Sc(w), Sc(h))
            };
            Controls.Add(lv);
            return lv;
        }
    }
}
