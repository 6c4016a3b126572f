/*
 * Reads a JSON manifest from UpdateUrl, picks the package for this machine's architecture and
 * compares versions, then downloads and checks the zip, unpacks it over the app folder and
 * restarts. A full update calls Check, Download, Apply and then Restart in that order. UpdateRules
 * uses the same Info to refresh rule files on their own. Every download goes through Get, which
 * holds the whole response in memory and can report progress.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using FeiTi.Core;

namespace FeiTi.Win
{
    /// <summary>
    /// 自动更新。UpdateUrl 给一份清单：
    /// {"version","notes","packages":{PackageKey:{"url","sha256"}},"rules":{"geosite-cn.srs":{"url","sha256"},...}}
    /// </summary>
    public static class Updater
    {
        public static string UpdateUrl = ConfigurationManager.AppSettings["UpdateUrl"] ?? "https://feiti.app/update.json";

        public class Info
        {
            public string Version = "", Notes = "", Url = "", Sha256 = "";
            public bool IsNewer;
            /// <summary>rule file name → (url, sha256)</summary>
            public Dictionary<string, (string url, string sha256)> Rules = new Dictionary<string, (string, string)>();
        }

        /// <summary>
        /// PROCESSOR_ARCHITEW6432 exists only for a 32-bit process on a 64-bit Windows and names
        /// the real architecture, so an x86 process on AMD64 still gets win-x64.
        /// </summary>
        public static string PackageKey
        {
            get
            {
                string arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
                if (arch == "ARM64") return "win-arm64";
                return arch == "AMD64" || Environment.Is64BitOperatingSystem ? "win-x64" : "win-x86";
            }
        }

        static byte[] Get(string url, int port, int timeoutMs, Action<int> progress = null)
        {
            using (var resp = Net.Request(url, port, timeoutMs).GetResponse())
            using (var s = resp.GetResponseStream())
            {
                var ms = new MemoryStream();
                var buf = new byte[65536];
                // ContentLength is -1 when the server sends none, and the percent then stays 0.
                long total = resp.ContentLength;
                int n, last = -1;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    int pct = total > 0 ? (int)(ms.Length * 100 / total) : 0;
                    // progress is called only when the whole percent changes, so a known length
                    // gives at most about 101 calls.
                    if (progress != null && pct != last) progress(last = pct);
                }
                return ms.ToArray();
            }
        }

        static string Sha256(byte[] data)
        {
            // Gives 64 lowercase hex digits with no dashes, the form the manifest comparison uses.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static void Verify(byte[] data, string sha256)
        {
            // A missing or empty hash never matches 64 digits, so such a download always fails
            // here.
            if (!string.Equals(Sha256(data), (sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("sha256 mismatch");
        }

        public static Info Check(int port)
        {
            var d = Json.ParseObject(System.Text.Encoding.UTF8.GetString(Get(UpdateUrl, port, 15000)));
            var info = new Info { Version = Json.Str(d, "version"), Notes = Json.Str(d, "notes") };
            var pkgs = d.TryGetValue("packages", out var p) ? p as Dictionary<string, object> : null;
            var pkg = pkgs != null && pkgs.TryGetValue(PackageKey, out var k) ? k as Dictionary<string, object> : null;
            info.Url = Json.Str(pkg, "url");
            info.Sha256 = Json.Str(pkg, "sha256");
            if (d.TryGetValue("rules", out var r) && r is Dictionary<string, object> rules)
                foreach (var kv in rules)
                    if (kv.Value is Dictionary<string, object> f) info.Rules[kv.Key] = (Json.Str(f, "url"), Json.Str(f, "sha256"));
            // System.Version compares each number in turn, so "1.4.10" counts as newer than
            // "1.4.9". An empty package URL or an unparseable version means not newer.
            info.IsNewer = info.Url != "" && System.Version.TryParse(info.Version, out var v) && v > System.Version.Parse(Program.Version);
            return info;
        }

        /// <summary>Downloads each rule file whose sha256 differs into Settings.Dir/rules; true when one changed.</summary>
        public static bool UpdateRules(Info info, int port)
        {
            bool changed = false;
            string dir = Path.Combine(Settings.Dir, "rules");
            foreach (var kv in info.Rules)
            {
                // GetFileName drops any folder part of the manifest key, so every rule file lands
                // directly in the rules folder.
                string file = Path.Combine(dir, Path.GetFileName(kv.Key));
                // A file whose hash already matches is skipped without downloading.
                if (File.Exists(file) && string.Equals(Sha256(File.ReadAllBytes(file)), kv.Value.sha256, StringComparison.OrdinalIgnoreCase)) continue;
                var data = Get(kv.Value.url, port, 60000);
                // A mismatch throws before writing, so the old file stays. Files handled earlier
                // in the loop remain updated.
                Verify(data, kv.Value.sha256);
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(file, data);
                changed = true;
            }
            return changed;
        }

        /// <summary>Percent to progress, sha256 checked; the zip's path.</summary>
        public static string Download(Info info, int port, Action<int> progress)
        {
            var data = Get(info.Url, port, 120000, progress);
            Verify(data, info.Sha256);
            string file = Path.Combine(Path.GetTempPath(), "FeiTi-" + info.Version + ".zip");
            File.WriteAllBytes(file, data);
            return file;
        }

        /// <summary>Unzips into AppDir; a file in use is renamed to *.old first (Program deletes those at start).</summary>
        public static void Apply(string file)
        {
            using (var zip = ZipFile.OpenRead(file))
                foreach (var e in zip.Entries)
                {
                    // Entries with an empty Name are folders, and their paths are created as files
                    // are extracted.
                    if (e.Name == "") continue;
                    string dest = Path.Combine(Program.AppDir, e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    if (File.Exists(dest))
                    {
                        // File.Move throws when the target exists, so an .old file from an earlier
                        // update is removed first.
                        if (File.Exists(dest + ".old")) File.Delete(dest + ".old");
                        File.Move(dest, dest + ".old");
                    }
                    // The current file was moved away above, so overwrite only matters when the
                    // move did not happen.
                    e.ExtractToFile(dest, true);
                }
        }

        public static void Restart(string args)
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Program.AppDir, "FeiTi.exe"), args) { UseShellExecute = false });
        }
    }
}
