using System;
using System.Windows.Forms;
using FeiTi.Core;

namespace FeiTi.UI {
    /// <summary>直连名单的管理：每条先经 Bypass.Parse 规范，改完就存。</summary>
    public class BypassForm : BaseDialog {
        private readonly MainForm main;
        private readonly ListBox list;
        private readonly TextBox input;
        private readonly Label hint;

        public BypassForm(MainForm m) : base(L.T("bp_title"), 460, 420) {
            main = m;
            Title(L.T("bp_title"), 18, 14);
            Hint(L.T("bp_tip"), 20, 42, 420, 20);
            input = new TextBox { Font = Theme.F(10F), BorderStyle = BorderStyle.FixedSingle, Bounds = new System.Drawing.Rectangle(Sc(20), Sc(68), Sc(320), Sc(28)) };
            Controls.Add(input);
            var btnAdd = Btn(L.T("bp_add"), true, 350, 66, 90);
            btnAdd.Click += (s, e) => AddEntry();
            // Enter adds the entry and Esc closes the form.
            AcceptButton = btnAdd;
            hint = Hint("", 20, 100, 420, 20);
            hint.ForeColor = Theme.Red;
            list = new ListBox { Font = Theme.F(9.5F), IntegralHeight = false, Bounds = new System.Drawing.Rectangle(Sc(20), Sc(124), Sc(420), Sc(236)) };
            Controls.Add(list);
            var btnDel = Btn(L.T("bp_remove"), false, 20, 372, 110);
            btnDel.Click += (s, e) => {
                if (list.SelectedIndex < 0) return;
                // List row i is Bypass entry i, because Fill adds one row per entry in order. Each
                // change refills the list to keep that.
                main.S.Bypass.RemoveAt(list.SelectedIndex);
                main.S.Save();
                Fill();
            };
            var btnClose = Btn(L.T("close"), false, 350, 372, 90);
            btnClose.Click += (s, e) => Close();
            CancelButton = btnClose;
            Fill();
        }

        private void AddEntry() {
            string entry = Bypass.Parse(input.Text);
            // Unrecognised input stays in the box so it can be edited.
            if (entry == null) { hint.Text = L.T("bp_bad"); return; }
            hint.Text = "";
            input.Text = "";
            // Compared after Parse. A duplicate is dropped without a message, and the box is still
            // cleared.
            if (main.S.Bypass.Contains(entry)) return;
            main.S.Bypass.Add(entry);
            main.S.Save();
            Fill();
        }

        private void Fill() {
            list.Items.Clear();
            foreach (var b in main.S.Bypass) list.Items.Add(b);
        }
    }
}
