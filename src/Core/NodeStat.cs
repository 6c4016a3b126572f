/*
 * Keeps per-node test results in memory and persists them to node-stats.json in the settings
 * directory. The dictionary loads lazily on the first Get, Has or Save, all under one lock. Get
 * hands out the stored NodeStat itself, so callers update its fields in place and later call Save
 * to write them out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FeiTi.Core {
    public class NodeStat {
        public int DelayMs;
        public long DelayAt;                 // ms timestamp, 0 = never measured
        public double SpeedMbps;
        public long SpeedAt;                 // ms timestamp of last speed test (good or bad)
        public string SpeedWhy = "";         // "ok", failure reason, or "" if never tested
        public string Region = "";           // Trace country (2-letter, from exit IP)
        public int UnlockOk = -1;            // -1 never tested, else number unlocked
        public int UnlockTotal;
        public string UnlockDetail = "";     // lines "service|code|text"
        public long UnlockAt;

        /// <summary>
        /// Latest of the three test timestamps; 0 means nothing was ever measured, and Save leaves
        /// such entries out.
        /// </summary>
        public long LastAt { get { return Math.Max(DelayAt, Math.Max(SpeedAt, UnlockAt)); } }
    }

    /// <summary>Persisted delay/speed results per node, keyed like Node.Key
    /// (SubId + "/" + Name) so results follow the node across subscription refreshes.</summary>
    public static class NodeStats {
        static readonly object Lock = new object();
        /// <summary>
        /// Null until the first Load; once set it is not reloaded, even if reading the file failed.
        /// </summary>
        static Dictionary<string, NodeStat> all;

        static string FilePath { get { return Path.Combine(Settings.Dir, "node-stats.json"); } }

        /// <summary>
        /// Reads the file at most once; a missing or unreadable file leaves an empty dictionary,
        /// and entries that are not JSON objects are skipped.
        /// </summary>
        static void Load() {
            if (all != null) return;
            all = new Dictionary<string, NodeStat>();
            try {
                if (File.Exists(FilePath))
                    foreach (var kv in Json.ParseObject(File.ReadAllText(FilePath))) {
                        var o = kv.Value as Dictionary<string, object>;
                        if (o == null) continue;
                        // Speed is stored as a string and parsed with the invariant culture, so
                        // "12.5" reads correctly under any locale; an unparsable value gives 0.
                        double mbps; double.TryParse(Json.Str(o, "speed"), NumberStyles.Float, CultureInfo.InvariantCulture, out mbps);
                        all[kv.Key] = new NodeStat {
                            DelayMs = (int)Json.Num(o, "delay"), DelayAt = Json.Num(o, "delay_at"),
                            SpeedMbps = mbps, SpeedAt = Json.Num(o, "speed_at"), SpeedWhy = Json.Str(o, "speed_why"),
                            Region = Json.Str(o, "region"), UnlockOk = (int)Json.Num(o, "unlock_ok", -1), UnlockTotal = (int)Json.Num(o, "unlock_total"),
                            UnlockDetail = Json.Str(o, "unlock_detail"), UnlockAt = Json.Num(o, "unlock_at")
                        };
                    }
            } catch { }
        }

        public static NodeStat Get(string key) {
            // Unknown keys get a fresh NodeStat added to the dictionary, so Get never returns null
            // and repeated calls return the same object.
            lock (Lock) { Load(); NodeStat s; if (!all.TryGetValue(key, out s)) all[key] = s = new NodeStat(); return s; }
        }
        /// <summary>
        /// Unlike Get, this does not create an entry.
        /// </summary>
        public static bool Has(string key) { lock (Lock) { Load(); return all.ContainsKey(key); } }

        public static void Save() {
            lock (Lock) {
                Load();
                try {
                    var obj = new Dictionary<string, object>();
                    foreach (var kv in all) {
                        var s = kv.Value;
                        if (s.LastAt == 0) continue;
                        // Speed is written with at most two decimals in the invariant culture, so
                        // 12.345 becomes "12.35".
                        obj[kv.Key] = new Dictionary<string, object> {
                            ["delay"] = s.DelayMs, ["delay_at"] = s.DelayAt, ["speed"] = s.SpeedMbps.ToString("0.##", CultureInfo.InvariantCulture),
                            ["speed_at"] = s.SpeedAt, ["speed_why"] = s.SpeedWhy, ["region"] = s.Region,
                            ["unlock_ok"] = s.UnlockOk, ["unlock_total"] = s.UnlockTotal,
                            ["unlock_detail"] = s.UnlockDetail, ["unlock_at"] = s.UnlockAt
                        };
                    }
                    Directory.CreateDirectory(Settings.Dir);
                    // The text goes to a .tmp file first, then the old file is deleted and the new
                    // one moved in; any error is swallowed.
                    var tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, Json.Stringify(obj, false));
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    File.Move(tmp, FilePath);
                } catch { }
            }
        }
    }
}
