/*
 * Keeps the app's persisted state. Load reads settings.json from Dir into a fresh Settings, using
 * field defaults for missing keys, and Save writes every field back through a temporary file.
 * Subscription metadata lives in the same JSON, while each subscription's raw content is cached in
 * its own file under subs, named by its id. Dir must be set before Load, Save or SubFile are used,
 * because every path is built from it. LoadNodes resolves the active subscription, parses its
 * cached file and returns nodes deduplicated by key, with tags assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FeiTi.Core
{
    // 持久化设置 + 订阅列表 + 订阅缓存
    public class Settings
    {
        /// <summary>
        /// Base directory for every path here. While it is empty, paths such as settings.json
        /// resolve relative to the working directory.
        /// </summary>
        public static string Dir = "";

        public List<Subscription> Subs = new List<Subscription>();
        public string SelectedKey = "";
        public string ActiveSubId = "";
        public bool Global = false;   // true=全局, false=直连/规则
        public bool Tun = false;
        public bool AutoSwitch = true; // 全局模式下，自动选取速度最快的节点
        public bool AutoStart = false; // 开机自启（启动后连进入的模式）
        public bool WasConnected = false; // 上次连着，下次启动自动重连
        public string Lang = "auto";   // auto | zh | en
        public int MixedPort = 10808;  // 本地代理端口
        public bool TrayHintShown = false;  // 首次关闭提示过了没
        // 绕过列表：走直连的域名/IP
        public List<string> Bypass = new List<string>();
        public bool ShortcutAsked = false;   // 快捷方式只有一次机会去问
        public string ShortcutPath = "";  // 记下创建位置，清除时直接定位
        public long LastUpdateCheck = 0;   // 上次检查更新的时间戳（Unix 秒）

        private static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }
        public static string SubFile(string id) { return Path.Combine(Dir, "subs", id + ".txt"); }

        public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        public static Settings Load()
        {
            var s = new Settings();
            // Any failure, including malformed JSON, stops reading but keeps the fields already
            // filled, so a partly read file gives a mix of stored values and defaults.
            try
            {
                // A missing file means defaults are returned unchanged.
                if (!File.Exists(FilePath)) return s;
                var d = Json.ParseObject(File.ReadAllText(FilePath));
                s.SelectedKey = Json.Str(d, "selected", "");
                s.ActiveSubId = Json.Str(d, "active_sub", "");
                s.Global = Json.Bool(d, "global", false);
                s.Tun = Json.Bool(d, "tun", false);
                s.AutoStart = Json.Bool(d, "autostart", false);
                s.AutoSwitch = Json.Bool(d, "auto_switch", true);
                s.WasConnected = Json.Bool(d, "was_connected", false);
                s.Lang = Json.Str(d, "lang", "auto");
                s.MixedPort = (int)Json.Num(d, "mixed_port", 10808);
                s.TrayHintShown = Json.Bool(d, "tray_hint_shown", false);
                s.ShortcutAsked = Json.Bool(d, "shortcut_asked", false);
                s.ShortcutPath = Json.Str(d, "shortcut_path", "");
                // Only string entries that contain a colon are kept: "a:b" survives a reload,
                // while "ab" or a non-string entry is dropped.
                foreach (var b in Json.Arr(d, "bypass") ?? new List<object>())
                { var x = b as string; if (x != null && x.Contains(":")) s.Bypass.Add(x); }
                s.LastUpdateCheck = Json.Num(d, "last_update_check", 0);
                // Non-object entries are skipped, and missing fields default to empty strings or
                // zero.
                foreach (var it in Json.Arr(d, "subs") ?? new List<object>())
                {
                    var o = it as Dictionary<string, object>;
                    if (o == null) continue;
                    s.Subs.Add(new Subscription
                    {
                        Id = Json.Str(o, "id", ""),
                        Url = Json.Str(o, "url", ""),
                        Name = Json.Str(o, "name", ""),
                        UpdatedAt = Json.Num(o, "updated_at", 0),
                        Used = Json.Num(o, "used", 0),
                        Total = Json.Num(o, "total", 0),
                        Expire = Json.Num(o, "expire", 0),
                        Count = (int)Json.Num(o, "count", 0),
                        IntervalHours = (int)Json.Num(o, "interval_h", 0),
                    });
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            var d = new Dictionary<string, object>
            {
                { "selected", SelectedKey },
                { "active_sub", ActiveSubId },
                { "global", Global },
                { "tun", Tun },
                { "autostart", AutoStart },
                { "auto_switch", AutoSwitch },
                { "was_connected", WasConnected },
                { "lang", Lang },
                { "mixed_port", MixedPort },
                { "tray_hint_shown", TrayHintShown },
                { "shortcut_asked", ShortcutAsked },
                { "shortcut_path", ShortcutPath },
                { "bypass", Bypass.Select(x => (object)x).ToList() },
                { "last_update_check", LastUpdateCheck },
                { "subs", Subs.Select(x => new Dictionary<string, object>
                    {
                        { "id", x.Id }, { "url", x.Url }, { "name", x.Name },
                        { "updated_at", x.UpdatedAt }, { "used", x.Used },
                        { "total", x.Total }, { "expire", x.Expire }, { "count", x.Count },
                        { "interval_h", x.IntervalHours }
                    }).Cast<object>().ToList() }
            };
            // Load never creates the directory, so the first save does.
            Directory.CreateDirectory(Dir);
            // 先写临时文件再替换，避免写到一半断电 / 闪退把 settings.json 写坏
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, Json.Stringify(d, true));
            // File.Replace needs an existing destination, so the first save falls back to Move.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }

        public Subscription ActiveSub
        {
            get
            {
                // If the stored id matches no subscription (for example after a deletion), the
                // first one is used; with an empty list the result is null.
                var a = Subs.FirstOrDefault(x => x.Id == ActiveSubId) ?? Subs.FirstOrDefault();
                // Reading this getter rewrites ActiveSubId to the resolved id, or to empty when
                // there is no subscription; the change persists only on the next Save.
                ActiveSubId = a?.Id ?? "";
                return a;
            }
        }

        public List<Node> LoadNodes()
        {
            var all = new List<Node>();
            var seen = new HashSet<string>();
            // Reading ActiveSub here can also rewrite ActiveSubId.
            Subscription cur = ActiveSub;
            // 只载入当前订阅的节点；切换订阅会重连，旧订阅的节点不该留在列表里
            foreach (var sub in Subs.Where(x => x == cur))
            {
                // A read or parse failure is swallowed, and any nodes added before it stay in the
                // list.
                try
                {
                    string f = Settings.SubFile(sub.Id);
                    // A subscription without a cached file contributes no nodes.
                    if (!File.Exists(f)) continue;
                    var pr = LinkParser.ParseContent(File.ReadAllText(f));
                    foreach (var n in pr.Nodes)
                    {
                        n.SubId = sub.Id;
                        // Nodes are deduplicated by Key, and the first occurrence in file order
                        // wins.
                        if (seen.Add(n.Key)) all.Add(n);
                    }
                }
                catch { }
            }
            // Tags are assigned once over the final, deduplicated list.
            ConfigBuilder.AssignTags(all);
            return all;
        }
    }
}
