/*
 * Starts the app as a single instance and offers a few process-wide helpers. Main takes a named
 * mutex, waiting up to 15 seconds when started with --wait. If another instance holds it, Main
 * sets the named event that the running instance holds as ShowSignal, and then exits. The winning
 * instance sets Settings.Dir to the roaming AppData folder, loads settings, applies the language,
 * deletes *.old files under the exe folder and runs MainForm until it closes. The helpers report
 * the version and admin rights, check arguments, find rule files, relaunch elevated and write the
 * autostart entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using FeiTi.Core;
using FeiTi.UI;

namespace FeiTi
{
    public static class Program
    {
        const string MutexName = "FeiTi.SingleInstance";
        const string ShowName = "FeiTi.Show";

        /// <summary>A second start sets this; the first instance's MainForm brings its window up.</summary>
        public static EventWaitHandle ShowSignal;
        private static string[] args = new string[0];

        public static string Version
        {
            get { var v = Assembly.GetExecutingAssembly().GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        }

        public static bool IsAdmin
        {
            get
            {
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        /// <summary>
        /// An argument must match whole, ignoring case, so "--Connect" matches "--connect" but
        /// "--connect=1" does not.
        /// </summary>
        public static bool HasArg(string a) { return args.Contains(a, StringComparer.OrdinalIgnoreCase); }

        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        static string Exe { get { return Path.Combine(AppDir, "FeiTi.exe"); } }

        /// <summary>An updated rule file under Settings.Dir wins over the one shipped beside the exe.</summary>
        public static string RulePath(string file)
        {
            // Reads Settings.Dir, so it works only after Main has set that folder.
            string p = Path.Combine(Settings.Dir, "rules", file);
            return File.Exists(p) ? p : Path.Combine(AppDir, "rules", file);
        }

        /// <summary>Starts an elevated copy; false when refused or failed.</summary>
        public static bool RelaunchAsAdmin(string args)
        {
            try
            {
                // The "runas" verb with shell execute brings up the UAC prompt. Declining it
                // throws, which is turned into false.
                Process.Start(new ProcessStartInfo(Exe, args) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch { return false; }
        }

        public static void SetAutoStart(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The exe path is quoted so a folder name with spaces still parses.
                    // DeleteValue with false does not throw when the value is already gone.
                    if (on) k.SetValue("FeiTi", "\"" + Exe + "\" --autostart --connect");
                    else k.DeleteValue("FeiTi", false);
                }
            }
            catch { }
        }

        [STAThread]
        public static void Main(string[] a)
        {
            args = a ?? new string[0];
            // 更新后重启：等旧进程退出（最多 15 秒）再接手
            var mutex = new Mutex(false, MutexName);
            bool mine;
            // A wait of 0 only tries the mutex once. An abandoned mutex means the previous owner
            // exited without releasing it, and ownership still passes to this process.
            try { mine = mutex.WaitOne(HasArg("--wait") ? 15000 : 0); }
            catch (AbandonedMutexException) { mine = true; }
            if (!mine)
            {
                // 已经开着一个：叫它把窗口亮出来，自己退出
                try { EventWaitHandle.OpenExisting(ShowName).Set(); } catch { }
                return;
            }
            // Auto-reset, so each Set from a second start wakes one wait once.
            ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName);

            // Must come before Settings.Load and before any RulePath call, since both read
            // Settings.Dir.
            Settings.Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FeiTi");
            var settings = Settings.Load();
            // Applied before the main form is created, so its texts come out in the chosen
            // language.
            L.Set(settings.Lang);
            // 更新时改名让位的旧文件
            try { foreach (var f in Directory.GetFiles(AppDir, "*.old", SearchOption.AllDirectories)) try { File.Delete(f); } catch { } } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(settings));
            // Keeps the mutex object reachable until Run returns, so its handle is not collected
            // and closed while the app is still running.
            GC.KeepAlive(mutex);
        }
    }
}
