using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FeiTi.Core;
using FeiTi.UI;
using FeiTi.Win;

namespace FeiTi.Tests
{
    /// <summary>One STA thread with a message loop for every form of the tests, as Program gives the app.</summary>
    public static class Ui
    {
        // started lazily: the UI thread must not touch Ui's statics while Ui's static constructor runs
        static readonly Lazy<Control> lazyHost = new Lazy<Control>(Start);
        static Control host => lazyHost.Value;

        static Control Start()
        {
            var ready = new ManualResetEventSlim();
            Control c = null;
            var t = new Thread(() =>
            {
                c = new Control();
                var handle = c.Handle;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Mono's LinkLabel painter can throw on a repaint; without a handler Mono opens a
                // modal error dialog that would stall every later test
                Application.ThreadException += (s, e) => Console.WriteLine(e.Exception);
                ready.Set();
                // ExitApp's Application.Exit is cancelled here, before it closes any window: Mono's
                // teardown after an exit leaves later windows crashing in libgdiplus
                var guard = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-3000, -3000), Size = new System.Drawing.Size(1, 1) };
                guard.FormClosing += (s, e) => e.Cancel = e.CloseReason == CloseReason.ApplicationExitCall;
                guard.Show();
                while (true) Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            // no test reaches an outside address
            Updater.UpdateUrl = NetCheck.TimeUrl = NetCheck.CheckUrls = "http://127.0.0.1:1/";
            NetCheck.ChinaDns = "127.0.0.1:1";
            return c;
        }

        public static T Do<T>(Func<T> f) { return (T)host.Invoke(f); }
        public static void Do(Action a) { host.Invoke(a); }

        /// <summary>Starts f on the UI thread and waits for its task.</summary>
        public static void Await(Func<Task> f, int ms = 60000)
        {
            var t = Do(f);
            if (!t.Wait(ms)) throw new TimeoutException();
        }

        public static bool Until(Func<bool> f, int ms = 20000)
        {
            for (int i = 0; i < ms / 100; i++) { if (Do(f)) return true; Thread.Sleep(100); }
            return Do(f);
        }

        /// <summary>The open form of type T (a dialog the test opened with BeginInvoke).</summary>
        public static T Find<T>(int ms = 20000) where T : Form
        {
            if (!Until(() => Application.OpenForms.OfType<T>().Any(f => f.Visible), ms)) throw new TimeoutException(typeof(T).Name + " did not open");
            return Do(() => Application.OpenForms.OfType<T>().Last(f => f.Visible));
        }

        public static void Later(Action a) { host.BeginInvoke(a); }

        /// <summary>Calls a control's protected On... handler, as a user's click does.</summary>
        public static void Raise(Control c, string handler, EventArgs e) { Do(() => Call(c, handler, e)); }

        public static void Call(Control c, string handler, EventArgs e)
        {
            c.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static C Control<C>(Control root, Func<C, bool> match = null) where C : Control
        {
            return Do(() => All(root).OfType<C>().FirstOrDefault(c => match == null || match(c)));
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (var y in All(x)) yield return y; }
        }

        /// <summary>
        /// A MainForm on fresh settings in a temp folder, hidden unless a test needs it shown: Mono's
        /// LinkLabel painting can crash libgdiplus, so the main window paints only where it must.
        /// </summary>
        public static MainForm Main(Action<Settings> setup = null, bool show = false)
        {
            Settings.Dir = CoreTests.TempDir();
            typeof(NodeStats).GetField("all", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            L.Set("en");
            var s = new Settings { ShortcutAsked = true, MixedPort = 23000 + new Random().Next(20000) };
            setup?.Invoke(s);
            s.Save();
            return Do(() =>
            {
                var m = new MainForm(Settings.Load());
                if (show) m.Show();
                return m;
            });
        }

        public static void Close(MainForm m)
        {
            Do(() => { if (!m.IsDisposed) { m.Disconnect(false); m.Dispose(); } });
        }
    }
}
