/*
 * Exercises the main window and the custom-painted controls through the Ui helper. It checks that
 * an autostart launch keeps the window hidden and that a second launch re-shows it, and that
 * Toggle, Segmented and BigButton respond to click handlers raised on them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FeiTi.UI;
using Xunit;

namespace FeiTi.Tests
{
    public class UiTests
    {
        [Fact]
        public void Start_hidden_with_autostart_and_a_second_start_brings_the_window_up()
        {
            // Program holds its command line in a private static field, so reflection plants
            // "--autostart" before the window is built and then clears it so the later start sees
            // no flags.
            var args = typeof(Program).GetField("args", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            args.SetValue(null, new[] { "--autostart" });
            var hidden = Ui.Main(show: true);
            args.SetValue(null, new string[0]);
            // Although show is true, the autostart flag is expected to keep the window hidden.
            Assert.False(Ui.Do(() => hidden.Visible));
            Ui.Close(hidden);

            // A thread that sleeps forever holds the single-instance mutex, so Program.Main below
            // runs as a second start; the 200 ms pause lets it take ownership first.
            var first = new Thread(() => { new Mutex(true, "FeiTi.SingleInstance"); Thread.Sleep(Timeout.Infinite); }) { IsBackground = true };
            first.Start();
            Thread.Sleep(200);
            Program.ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "FeiTi.Show");
            var m = Ui.Main();
            try
            {
                Ui.Do(() => m.Hide());
                Program.Main(new string[0]);   // the second start: signals and returns
                Assert.True(Ui.Until(() => m.Visible));
            }
            finally { Ui.Close(m); }
        }

        [Fact]
        public void Painted_controls_take_clicks()
        {
            var t = Ui.Do(() => new Toggle());
            int changed = 0;
            t.CheckedChanged += (s, e) => changed++;
            // The code assignment raises CheckedChanged once and the click flips Checked back,
            // giving a count of 2.
            Ui.Do(() => t.Checked = true);
            Ui.Raise(t, "OnClick", EventArgs.Empty);
            Assert.False(t.Checked);
            Assert.Equal(2, changed);

            var seg = Ui.Do(() => new Segmented { Items = new[] { "a", "b" }, Width = 200, Height = 30 });
            int picked = -1;
            seg.SelectedChanged += (s, e) => picked = seg.Selected;
            // A code assignment of Selected is expected not to raise SelectedChanged, so picked
            // stays -1; x=150 on a 200-wide, two-item control lands in the right half, index 1.
            Ui.Do(() => seg.Selected = 0);
            Assert.Equal(-1, picked);
            Ui.Raise(seg, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 150, 10, 0));
            Assert.Equal(1, picked);

            var big = Ui.Do(() => new BigButton());
            int clicks = 0;
            big.Click += (s, e) => clicks++;
            Ui.Raise(big, "OnClick", EventArgs.Empty);
            Assert.Equal(1, clicks);
        }
    }
}
