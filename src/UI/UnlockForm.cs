/*
 * A dialog that checks which services one node can reach through the main window's live
 * connection, and lists each result as a colored row. Run starts when the dialog first shows and
 * again from the recheck button. It needs the main form in the On state, an Api and at least one
 * probe port; otherwise it shows a message. The check runs on a worker thread, and stats are saved
 * only when results come back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using FeiTi.Core;

namespace FeiTi.UI
{
    /// <summary>单个节点的服务解锁检测。</summary>
    public class UnlockForm : BaseDialog
    {
        private readonly MainForm main;
        private readonly Node node;
        private readonly Label head;
        private readonly Label summary;
        private readonly Panel list;
        private readonly FlatBtn again;
        /// <summary>
        /// Set to true after a check returns results and never cleared, so the caller can tell
        /// whether stats were saved.
        /// </summary>
        public bool Saved;

        public UnlockForm(MainForm m, Node n) : base(L.T("ul_title"), 440, 470)
        {
            main = m;
            node = n;
            Title(L.T("ul_title"), 18, 14);
            head = Hint(L.T("ul_line", LinkParser.CleanName(n.Name)), 20, 42, 400, 20);

            summary = new Label
            {
                Font = Theme.F(10f, FontStyle.Bold),
                ForeColor = Theme.Amber,
                AutoSize = false,
                Bounds = new Rectangle(Sc(20f), Sc(66f), Sc(400f), Sc(24f))
            };
            Controls.Add(summary);

            list = new Panel
            {
                BackColor = Theme.Card,
                BorderStyle = BorderStyle.FixedSingle,
                Bounds = new Rectangle(Sc(20f), Sc(94f), Sc(400f), Sc(300f))
            };
            Controls.Add(list);

            Hint(L.T("ul_note"), 20, 398, 400, 30);

            again = Btn(L.T("diag_recheck"), true, 20, 430, 110);
            again.Click += async (s, e) => await Run();

            FlatBtn close = Btn(L.T("close"), false, 330, 430, 90);
            close.Click += (s, e) => Close();
            // Esc closes the dialog through the close button.
            CancelButton = close;
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first check starts once the window is visible, so the running message shows
            // during it.
            await Run();
        }

        private async Task Run()
        {
            // The button stays disabled while Run works and is re-enabled on each path that shows
            // a result, so clicks cannot overlap two runs.
            again.Enabled = false;
            // The last run's labels are disposed, not only removed, so their handles are freed.
            for (int i = list.Controls.Count - 1; i >= 0; i--) list.Controls[i].Dispose();
            list.Controls.Clear();
            summary.ForeColor = Theme.Amber;
            summary.Text = L.T("ul_running");

            Win.ClashApi api = main.Api;
            if (main.State != ConnState.On || api == null || main.ProbePorts.Count == 0)
            {
                summary.ForeColor = Theme.Red;
                summary.Text = L.T("ul_need_conn");
                again.Enabled = true;
                return;
            }

            // The first probe port is always used.
            int port = main.ProbePorts[0];
            (string region, List<Win.Unlock.Result> results) = await Task.Run(() => Win.Unlock.CheckNode(api, 0, port, node));
            // The dialog may have closed during the await, and its controls must not be touched
            // after that.
            if (IsDisposed) return;
            if (results == null)
            {
                summary.Text = L.T("ul_fail");
                again.Enabled = true;
                return;
            }

            NodeStats.Save();
            Saved = true;
            // Ideographic spaces around a middle dot separate the node name from the detected
            // region.
            head.Text = L.T("ul_line", LinkParser.CleanName(node.Name)) + "\u3000·\u3000" + L.T("ul_region", Win.Unlock.CountryName(region));

            // Each result gets three labels (dot, service, detail) in a row 36 scaled pixels high;
            // the detail label is 34 high, leaving room for two lines of text.
            int y = Sc(8f);
            int ok = 0;
            foreach (Win.Unlock.Result r in results)
            {
                // Yes is green, Partial amber, No red, and any other level gray.
                Color dot = r.Level == Win.Unlock.Level.Yes ? Theme.Green
                          : r.Level == Win.Unlock.Level.Partial ? Theme.Amber
                          : r.Level == Win.Unlock.Level.No ? Theme.Red
                          : Theme.Gray;
                list.Controls.Add(new Label
                {
                    Text = "●",
                    ForeColor = dot,
                    Font = Theme.F(11f, FontStyle.Regular),
                    AutoSize = false,
                    Bounds = new Rectangle(Sc(8f), y, Sc(20f), Sc(24f))
                });
                list.Controls.Add(new Label
                {
                    Text = r.Service,
                    ForeColor = Theme.Text,
                    Font = Theme.F(9.5f, FontStyle.Bold),
                    AutoSize = false,
                    Bounds = new Rectangle(Sc(30f), y + Sc(2f), Sc(130f), Sc(22f))
                });
                list.Controls.Add(new Label
                {
                    Text = r.Text,
                    ForeColor = r.Level == Win.Unlock.Level.No ? Theme.Red : Theme.Text,
                    Font = Theme.F(9f, FontStyle.Regular),
                    AutoSize = false,
                    Bounds = new Rectangle(Sc(160f), y + Sc(3f), Sc(232f), Sc(34f))
                });
                y += Sc(36f);
                if (r.Level == Win.Unlock.Level.Yes) ok++;
            }

            // The summary is green only when every service is Yes; with no results 0 equals 0, so
            // it is also green.
            summary.ForeColor = ok == results.Count ? Theme.Green : Theme.Amber;
            summary.Text = L.T("ul_summary", ok, results.Count);
            again.Enabled = true;
        }
    }
}
