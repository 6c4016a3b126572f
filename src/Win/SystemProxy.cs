using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FeiTi.Win
{
    /// <summary>Windows 系统代理（WinINet 的注册表值）。Mono 下这些值在它自己的注册表存储里。</summary>
    public static class SystemProxy
    {
        const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// Bypasses loopback and the private ranges 10.*, 172.16–172.31 and 192.168.*.
        /// &lt;local&gt; covers host names that contain no dot.
        /// </summary>
        const string LocalBypass = "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;<local>";

        // 用户原来的设置，Enable 时记下，Restore 时放回
        static bool saved;
        /// <summary>
        /// A null here means the value did not exist, and Restore then deletes it through Put
        /// rather than writing it.
        /// </summary>
        static object oldEnable, oldServer, oldOverride, oldPac;

        [DllImport("wininet.dll", SetLastError = true)]
        static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int length);

        /// <summary>
        /// Opening for write creates the key if it is missing. Opening for read can give null,
        /// which Read handles.
        /// </summary>
        static RegistryKey Open(bool write) { return write ? Registry.CurrentUser.CreateSubKey(KeyPath) : Registry.CurrentUser.OpenSubKey(KeyPath); }

        static (bool on, string server, string pac) Read()
        {
            using (var k = Open(false))
            {
                if (k == null) return (false, "", "");
                // A value stored with another type makes the 'as string' cast give null, which is
                // read as "".
                return (Convert.ToInt32(k.GetValue("ProxyEnable", 0)) == 1, k.GetValue("ProxyServer", "") as string ?? "", k.GetValue("AutoConfigURL", "") as string ?? "");
            }
        }

        /// <summary>Tells wininet the settings changed; skipped where wininet can't load (Mono).</summary>
        static void Refresh()
        {
            try
            {
                InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);   // INTERNET_OPTION_SETTINGS_CHANGED
                InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);   // INTERNET_OPTION_REFRESH
            }
            catch { }
        }

        static void Put(RegistryKey k, string name, object v, RegistryValueKind kind)
        {
            // Passing false makes the delete a no-op when the value is already absent.
            if (v == null) k.DeleteValue(name, false);
            else k.SetValue(name, v, kind);
        }

        public static void Enable(int port)
        {
            using (var k = Open(true))
            {
                // Re-taking the proxy keeps the values remembered the first time.
                if (!saved)
                {
                    oldEnable = k.GetValue("ProxyEnable"); oldServer = k.GetValue("ProxyServer");
                    oldOverride = k.GetValue("ProxyOverride"); oldPac = k.GetValue("AutoConfigURL");
                    saved = true;
                }
                // These writes must follow the snapshot above, or the snapshot would record this
                // program's own values.
                k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                k.SetValue("ProxyServer", "127.0.0.1:" + port, RegistryValueKind.String);
                k.SetValue("ProxyOverride", LocalBypass, RegistryValueKind.String);
                // The old PAC address is kept in oldPac, so Restore can put it back.
                k.DeleteValue("AutoConfigURL", false);
            }
            Refresh();
        }

        /// <summary>Puts the user's values back, only while the proxy is still ours.</summary>
        public static void Restore(int port)
        {
            try
            {
                // When another program has changed the proxy since Enable, this returns without
                // touching the registry or saved. A later Enable then keeps the first snapshot.
                if (!IsOurs(port)) return;
                using (var k = Open(true))
                {
                    // Without a snapshot, for example after a restart, the proxy is only switched
                    // off.
                    if (saved)
                    {
                        Put(k, "ProxyEnable", oldEnable, RegistryValueKind.DWord);
                        Put(k, "ProxyServer", oldServer, RegistryValueKind.String);
                        Put(k, "ProxyOverride", oldOverride, RegistryValueKind.String);
                        Put(k, "AutoConfigURL", oldPac, RegistryValueKind.String);
                    }
                    else k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                }
                // Clearing the flag lets the next Enable take a fresh snapshot.
                saved = false;
                Refresh();
            }
            catch { }
        }

        public static bool IsOurs(int port)
        {
            try { var r = Read(); return r.on && r.server == "127.0.0.1:" + port; }
            catch { return false; }
        }

        /// <summary>Enabled, on 127.0.0.1 or localhost, and nothing listens there.</summary>
        public static bool PointsToDeadLocal()
        {
            try
            {
                var r = Read();
                if (!r.on || r.server == "") return false;
                string hp = r.server.Split(';')[0];
                if (hp.Contains("=")) hp = hp.Substring(hp.IndexOf('=') + 1);
                int c = hp.LastIndexOf(':');
                if (c < 0 || !int.TryParse(hp.Substring(c + 1), out int port)) return false;
                string host = hp.Substring(0, c).ToLowerInvariant();
                if (host != "127.0.0.1" && host != "localhost") return false;
                using (var t = new TcpClient())
                {
                    try { return !t.ConnectAsync("127.0.0.1", port).Wait(1500); }
                    catch { return true; }
                }
            }
            catch { return false; }
        }

        public static void CleanupStale()
        {
            // Only ProxyEnable is cleared. ProxyServer and any snapshot stay as they are.
            if (!PointsToDeadLocal()) return;
            using (var k = Open(true)) k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            Refresh();
        }

        /// <summary>"" when no proxy or PAC is set, else what is set.</summary>
        public static string Describe()
        {
            try
            {
                var r = Read();
                string s = r.on && r.server != "" ? r.server : "";
                // With the proxy off and a PAC URL set, the result is just "PAC " followed by the
                // URL.
                if (r.pac != "") s += (s != "" ? " · " : "") + "PAC " + r.pac;
                return s;
            }
            catch { return ""; }
        }
    }
}
