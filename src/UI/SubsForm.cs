/*
 * Lists every saved subscription with node count, remaining traffic, expiry and last update, and
 * marks the active one. Refresh, use and delete each call into MainForm and then rebuild the whole
 * list with Fill. Each rebuild reads current data rather than patching rows, and is skipped if the
 * dialog closed during the await.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using FeiTi.Core;
using FeiTi.Win;

namespace FeiTi.UI {
    /// <summary>
    /// 多条订阅的管理界面。
    /// </summary>
    public class SubsForm : BaseDialog {
        private readonly MainForm main;
        private readonly ListView lv;

        public SubsForm(MainForm m) : base(L.T("sub_title"), 560, 380) {
            main = m;
            Title(L.T("sub_title"), 18, 14);
            Hint(L.T("sub_tip"), 20, 42, 520, 20);

            lv = List(20, 66, 520, 250);
            lv.Columns.Add(L.T("sub_col_name"), Sc(200));
            // Headers reuse localized value templates, formatted with an empty argument and
            // trimmed.
            lv.Columns.Add(L.T("sub_count", "").Trim(), Sc(70));
            lv.Columns.Add(L.T("sub_left", "").Trim(), Sc(80));
            lv.Columns.Add(L.T("sub_expire", "").Trim(), Sc(90));
            lv.Columns.Add(L.T("sub_updated", "").Trim(), Sc(76));

            var btnRefresh = Btn(L.T("sub_refresh"), true, 20, 330, 120);
            btnRefresh.Click += async (s, e) => {
                btnRefresh.Enabled = false;
                await main.RefreshSubs(false);
                // Re-enables and refills only if the dialog still exists after the refresh.
                if (!IsDisposed) { btnRefresh.Enabled = true; Fill(); }
            };
            var btnUse = Btn(L.T("sub_use"), false, 148, 330, 130);
            btnUse.Click += async (s, e) => await UseSelected();
            lv.DoubleClick += async (s, e) => await UseSelected();
            var btnDel = Btn(L.T("sub_delete"), false, 286, 330, 80);
            btnDel.Click += async (s, e) => {
                // Does nothing without a selection or when the row's Tag is not a Subscription.
                if (!(lv.SelectedItems.Count > 0 && lv.SelectedItems[0].Tag is Subscription sub)) return;
                if (MessageBox.Show(this, L.T("sub_delete_ask") + "\n\n" + sub.Name, L.T("app"),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                await main.DeleteSub(sub);
                // Fill is run after deletion so the removed row and any change of active
                // subscription show up, unless the dialog was closed meanwhile.
                if (!IsDisposed) Fill();
            };
            var btnClose = Btn(L.T("close"), false, 450, 330, 90);
            btnClose.Click += (s, e) => Close();
            CancelButton = btnClose;
            Fill();
        }

        private async Task UseSelected() {
            // Shared by the use button and double-click, with the same selection guard as delete.
            if (!(lv.SelectedItems.Count > 0 && lv.SelectedItems[0].Tag is Subscription sub)) return;
            await main.UseSub(sub);
            if (!IsDisposed) Fill();
        }

        private void Fill() {
            // Every row is rebuilt; BeginUpdate and EndUpdate hold off repainting until all rows
            // are in.
            lv.BeginUpdate();
            lv.Items.Clear();
            var active = main.S.ActiveSub;
            foreach (var s in main.S.Subs) {
                // Remaining traffic is clamped at 0. Total 100 with Used 120 shows 0, and Total 0
                // shows a dash.
                string left = s.Total > 0 ? SubService.FormatBytes(Math.Max(0, s.Total - s.Used)) : "—";
                string exp = "—";
                if (s.Expire > 0) {
                    var d = DateTimeOffset.FromUnixTimeSeconds(s.Expire).LocalDateTime;
                    // Expire is in Unix seconds and is shown in local time. A past date shows the
                    // expired label instead of the date.
                    exp = d < DateTime.Now ? L.T("sub_expired") : d.ToString("yyyy-MM-dd");
                }
                string upd = s.UpdatedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(s.UpdatedAt).LocalDateTime.ToString("MM-dd HH:mm") : "—";
                // Reference equality with ActiveSub marks the current row with a bullet, a suffix,
                // and bold blue text.
                bool cur = s == active;
                var item = new ListViewItem(new[] { (cur ? "● " : "") + main.SubLabel(s) + (cur ? "（" + L.T("sub_current") + "）" : ""),
                                                    s.Count.ToString(), left, exp, upd }) {
                    // Tag links the row back to its subscription for the handlers. The URL tooltip
                    // appears once ShowItemToolTips is set below.
                    Tag = s, ToolTipText = s.Url
                };
                if (cur) { item.Font = Theme.F(9.5F, FontStyle.Bold); item.ForeColor = Theme.Blue; }
                lv.Items.Add(item);
            }
            lv.ShowItemToolTips = true;
            lv.EndUpdate();
        }
    }
}
