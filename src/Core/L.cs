/*
 * Holds the interface text in Chinese and English and answers lookups by key from whichever
 * language is active. The strings live in one flat array of key, Chinese and English triples. Pick
 * turns one column of that array into a key-to-text dictionary; the static constructor builds it
 * for "auto" at start-up, and Set rebuilds it whenever a language is chosen. T reads the active
 * dictionary and fills placeholders through string.Format. Current keeps the setting as chosen, so
 * it can read "auto" while the dictionary holds one concrete language.
 */
using System.Collections.Generic;
using System.Globalization;

namespace FeiTi.Core
{
    /// <summary>界面文字：zh / en 两套，"auto" 跟系统界面语言走。</summary>
    public static class L
    {
        /// <summary>
        /// Kept in the same order as LangNames, so the display name at index i belongs to the code
        /// at index i.
        /// </summary>
        public static readonly string[] Langs = { "auto", "zh", "en" };
        /// <summary>
        /// Each entry shows both languages, so it can be read whatever the active language is.
        /// </summary>
        public static readonly string[] LangNames = { "自动 / Auto", "中文", "English" };

        /// <summary>The setting as chosen: "auto", "zh" or "en".</summary>
        public static string Current { get; private set; } = "auto";
        /// <summary>
        /// Maps each key to its text in the active language. Set replaces the whole dictionary and
        /// never edits it in place.
        /// </summary>
        static Dictionary<string, string> table;

        // Texts 在下面才初始化，所以表要在静态构造里取
        static L() { table = Pick("auto"); }

        /// <summary>
        /// Anything not in Langs becomes "auto", including null, "fr" and "ZH", because
        /// Array.IndexOf compares exactly.
        /// </summary>
        public static void Set(string lang)
        {
            Current = System.Array.IndexOf(Langs, lang) >= 0 ? lang : "auto";
            // Passes the stored value, so "auto" is worked out again from the current UI culture
            // on every call.
            table = Pick(Current);
        }

        static Dictionary<string, string> Pick(string lang)
        {
            // The culture is read at call time. Names such as "zh-CN", "zh-TW" and "zh-Hant-HK"
            // give Chinese, while "en-US", "ja-JP" and the invariant culture's empty name give
            // English.
            if (lang == "auto") lang = CultureInfo.CurrentUICulture.Name.StartsWith("zh") ? "zh" : "en";
            var d = new Dictionary<string, string>();
            // Column 1 of each triple holds the Chinese text and column 2 the English. Any
            // resolved value other than "zh" picks English.
            int col = lang == "zh" ? 1 : 2;
            // Steps one triple at a time, and the bound i + 2 < Length makes sure a whole triple
            // is present, so one or two stray strings at the end would be dropped. Example: at i =
            // 0 the key "app" maps to Texts[1] for Chinese or to "FeiTi" for English. If a key
            // appeared twice, the later text would win.
            for (int i = 0; i + 2 < Texts.Length; i += 3) d[Texts[i]] = Texts[i + col];
            return d;
        }

        /// <summary>A missing key comes back as the key itself.</summary>
        public static string T(string key, params object[] args)
        {
            // Keys are matched exactly and are case-sensitive.
            if (!table.TryGetValue(key, out string s)) return key;
            // With no arguments the text is returned as it is, so a placeholder like {0} stays
            // literally in it. With arguments, string.Format fills it in: T("st_line", "HK") in
            // English gives "Line: HK". A text that uses {1} called with only one argument makes
            // string.Format throw FormatException.
            return args == null || args.Length == 0 ? s : string.Format(s, args);
        }

        // key, 中文, English
        static readonly string[] Texts =
        {
            "app", "飞梯", "FeiTi",
            "slogan", "一键连上，剩下的交给它", "One click to connect, it does the rest",
            "settings", "设置", "Settings",
            "diag", "检测连接", "Diagnose",
            "close", "关闭", "Close",
            "start", "连接", "Connect",
            "start_sub", "点一下连上", "Click to connect",
            "stop", "断开", "Disconnect",
            "connecting", "连接中…", "Connecting…",
            "on_short", "已连接", "Connected",
            "on_sub", "点一下断开", "Click to disconnect",
            "st_off", "未连接", "Not connected",
            "st_on", "已连接，可以上网了", "Connected, you're online",
            "st_on_slow", "已连接，但线路测试没通过", "Connected, but the line test failed",
            "st_nosub", "先在下面添加订阅或节点", "Add a subscription or nodes below first",
            "st_connecting", "正在连接…", "Connecting…",
            "st_reconnecting", "连接断了，正在重连…", "Connection lost, reconnecting…",
            "st_fail", "连接失败：{0}", "Connection failed: {0}",
            "st_line", "线路：{0}", "Line: {0}",
            "st_line_auto", "线路：自动（{0}）", "Line: auto ({0})",
            "node_choose", "换线路 ›", "Change ›",
            "node_auto_short", "自动", "Auto",
            "node_fallback", "选的节点不通，已改回自动选择", "The chosen node doesn't work; switched back to auto",
            "node_bad_hint", "选的节点不通，换一个试试", "The chosen node doesn't work; try another",
            "line_dead_hint", "已连接，但线路不通：换个节点或刷新订阅", "Connected, but the line is dead: change node or refresh the subscription",
            "dead_status", "线路不通了", "The line is dead",
            "dead_notify", "线路不通了，点这里换节点", "The line is dead; click here to change node",
            "dead_recovered", "线路恢复了", "The line is back",
            "dead_switched", "线路不通，已换到 {0}", "Line dead, switched to {0}",
            "dns_fallback", "已连接（国内 DNS 改用 {0}）", "Connected (China DNS fell back to {0})",
            "time_bad", "本机时间偏差约 {0} 分钟，请校准时间", "This computer's clock is about {0} min off; please correct it",
            "fe_proxy_taken", "系统代理被别的程序改了，已改回", "Another program changed the system proxy; taken back",
            "mode_smart", "智能", "Smart",
            "mode_global", "全局", "Global",
            "mode_smart_tip", "国内网站直连，其余走代理", "China sites go direct, the rest through the proxy",
            "mode_global_tip", "所有网站都走代理", "Every site goes through the proxy",
            "err_no_nodes", "还没有可用的节点", "No nodes yet",
            "err_core_missing", "找不到内核 core\\sing-box.exe", "Core core\\sing-box.exe not found",
            "err_core_blocked", "内核被拦截，无法启动（杀毒软件？）", "The core was blocked from starting (antivirus?)",
            "err_core_exit", "内核意外退出", "The core exited unexpectedly",
            "err_port", "端口被占用", "A port is already in use",
            "err_timeout", "连接超时", "Timed out",
            "err_host", "找不到服务器", "Server not found",
            "err_refused", "连接被拒绝", "Connection refused",
            "err_http", "服务器返回 {0}", "Server answered {0}",
            "err_tls", "证书或加密连接出错", "TLS / certificate error",
            "err_dns", "域名解析失败", "DNS lookup failed",
            "err_auth", "认证失败（密码或 UUID 不对）", "Authentication failed (wrong password or UUID)",
            "tun", "TUN 模式", "TUN mode",
            "tun_tip", "接管所有程序的流量（包括不认系统代理的），需要管理员权限", "Captures every program's traffic, even those that ignore the system proxy; needs administrator rights",
            "tun_ask", "TUN 模式需要以管理员身份重新启动，继续吗？", "TUN mode needs a restart as administrator. Continue?",
            "tun_denied", "没有管理员权限，已关闭 TUN 模式", "No administrator rights; TUN mode turned off",
            "autostart", "开机自动启动", "Start with Windows",
            "autostart_tip", "开机后在后台启动并自动连接", "Starts hidden after sign-in and connects",
            "as_title", "自动切换节点", "Auto-switch nodes",
            "as_tip", "线路不通时自动换到最快的节点", "Switches to the fastest node when the line dies",
            "bp_title", "直连名单", "Bypass list",
            "bp_tip", "这些网站、IP 或程序不走代理", "These sites, IPs or programs skip the proxy",
            "bp_count", "共 {0} 条", "{0} entries",
            "bp_manage", "管理…", "Manage…",
            "bp_add", "添加", "Add",
            "bp_remove", "删除选中", "Remove",
            "bp_bad", "认不出：填域名、IP、网段或程序名（.exe）", "Not recognised: enter a domain, IP, network or program (.exe)",
            "language", "语言", "Language",
            "version", "版本 {0}", "Version {0}",
            "upd_check", "检查更新", "Check for updates",
            "upd_checking", "正在检查更新…", "Checking for updates…",
            "upd_latest", "已经是最新版本", "You have the latest version",
            "upd_avail", "有新版本 {0}，点击更新", "New version {0}: click to update",
            "upd_ask", "更新到 {0}？\n\n{1}", "Update to {0}?\n\n{1}",
            "upd_downloading", "正在下载更新 {0}%", "Downloading update {0}%",
            "upd_done", "已更新到 {0}", "Updated to {0}",
            "upd_fail", "更新失败：{0}", "Update failed: {0}",
            "log", "日志", "Log",
            "log_tip", "内核最近的日志（已隐去 IP、密码等）", "The core's recent log (IPs, passwords and the like hidden)",
            "copy_masked", "复制（已脱敏）", "Copy (masked)",
            "shortcut_ask", "要在桌面放一个快捷方式吗？", "Put a shortcut on the desktop?",
            "tray_open", "打开主界面", "Open",
            "tray_exit", "退出", "Exit",
            "tray_on", "飞梯：已连接", "FeiTi: connected",
            "tray_off", "飞梯：未连接", "FeiTi: not connected",
            "tray_hint", "飞梯还在托盘里运行，右键图标可以退出", "FeiTi keeps running in the tray; right-click the icon to exit",
            "sub_title", "订阅", "Subscriptions",
            "sub_tip", "粘贴机场订阅链接，或节点链接（vmess / vless / trojan / ss …）", "Paste a subscription URL or node links (vmess / vless / trojan / ss …)",
            "sub_placeholder", "粘贴订阅链接或节点…", "Paste a subscription URL or nodes…",
            "sub_add", "添加", "Add",
            "sub_adding", "正在获取订阅…", "Fetching the subscription…",
            "sub_added", "添加了 {0} 个节点", "Added {0} nodes",
            "sub_skipped", "（跳过 {0} 条认不出的）", " ({0} unrecognised skipped)",
            "sub_bad", "没认出订阅链接或节点", "No subscription URL or node found",
            "sub_dup", "这个订阅已经添加过了", "This subscription is already added",
            "sub_empty", "里面没有可用的节点", "It holds no usable nodes",
            "sub_fail", "获取订阅失败：{0}", "Subscription fetch failed: {0}",
            "sub_changed", "订阅已更新：新增 {0} 个，移除 {1} 个节点", "Subscription updated: {0} nodes added, {1} removed",
            "sub_changed2", "订阅已更新：节点设置有变化", "Subscription updated: node settings changed",
            "sub_clip", "从剪贴板带过来了，点添加即可", "Taken from the clipboard; click Add",
            "sub_count", "{0} 个节点", "{0} nodes",
            "sub_left", "剩余 {0}", "Left {0}",
            "sub_expire", "到期 {0}", "Expires {0}",
            "sub_expired", "已过期", "Expired",
            "sub_updated", "更新于 {0}", "Updated {0}",
            "sub_soon", "订阅快到期了，记得续费", "The subscription expires soon",
            "sub_low", "流量快用完了", "Data is running low",
            "sub_none", "还没有订阅", "No subscription yet",
            "sub_manual", "手动添加", "Added by hand",
            "sub_refresh", "刷新", "Refresh",
            "sub_manage", "管理", "Manage",
            "sub_startup", "正在更新订阅…", "Updating subscriptions…",
            "sub_col_name", "名称", "Name",
            "sub_current", "当前", "current",
            "sub_use", "使用这个订阅", "Use this one",
            "sub_delete", "删除", "Delete",
            "sub_delete_ask", "删除这个订阅？", "Delete this subscription?",
            "node_title", "选择节点", "Choose a node",
            "node_tip", "双击使用；测试结果会保存下来", "Double-click to use; test results are kept",
            "node_auto", "自动选择（最快的）", "Auto (the fastest)",
            "node_none", "没有节点", "No nodes",
            "node_use", "使用", "Use",
            "node_col_name", "节点", "Node",
            "node_col_delay", "延迟", "Delay",
            "node_testing", "测试中…", "Testing…",
            "node_timeout", "超时", "Timeout",
            "node_udp_hint", "连接后可测", "Test when connected",
            "col_speed", "速度", "Speed",
            "col_unlock", "解锁", "Unlock",
            "col_time", "测试时间", "Tested",
            "act_delay", "测延迟", "Delay",
            "act_speed", "测速度", "Speed",
            "act_unlock", "测解锁", "Unlock",
            "nt_one", "选中的节点", "Selected node",
            "nt_all", "全部节点", "All nodes",
            "nt_hint", "测速度和解锁需要先连接；结果仅供参考", "Speed and unlock tests need a connection; results are a guide only",
            "nt_pick", "先选一个节点", "Pick a node first",
            "nt_running", "{0}：{1}/{2}  {3}", "{0}: {1}/{2}  {3}",
            "nt_done", "{0}完成，共 {1} 个", "{0} done: {1} nodes",
            "nt_stopped", "{0}已停止，完成 {1} 个", "{0} stopped after {1} nodes",
            "nt_stop", "停止", "Stop",
            "nt_waiting", "等待中", "Waiting",
            "nt_checking", "检测中…", "Checking…",
            "speed_fail", "失败", "Failed",
            "ul_title", "解锁检测", "Unlock check",
            "ul_line", "节点：{0}", "Node: {0}",
            "ul_region", "出口地区：{0}", "Exit region: {0}",
            "ul_running", "正在检测…", "Checking…",
            "ul_summary", "{0}/{1} 项可用", "{0} of {1} available",
            "ul_fail", "检测失败：节点连不上", "Check failed: the node can't be reached",
            "ul_need_conn", "请先连接", "Connect first",
            "ul_note", "检测结果仅供参考，以实际使用为准", "Results are a guide; real use may differ",
            "ul_yes", "可用", "Available",
            "ul_no", "不支持这个地区", "Not available in this region",
            "ul_originals", "仅自制剧", "Originals only",
            "ul_unknown", "未知", "Unknown",
            "diag_tip", "一项一项地查，找出上不了网的原因", "Checks one thing at a time to find why you can't get online",
            "diag_running", "正在检测…", "Checking…",
            "diag_recheck", "重新检测", "Check again",
            "diag_copy", "复制报告（已脱敏）", "Copy report (masked)",
            "diag_ok_all", "一切正常", "Everything looks fine",
            "diag_bad_n", "发现 {0} 个问题", "{0} problems found",
            "diag_net_ok", "网络正常", "The network works",
            "diag_net_bad", "网络不通：请检查网线或 Wi-Fi", "No network: check the cable or Wi-Fi",
            "diag_time_ok", "本机时间准确", "The clock is right",
            "diag_time_unknown", "无法核对本机时间", "Couldn't check the clock",
            "diag_dns_ok", "DNS 正常", "DNS works",
            "diag_dns_bad", "DNS 不通", "DNS doesn't answer",
            "diag_proxy_ok", "系统代理正常", "The system proxy is fine",
            "diag_proxy_dead", "系统代理指向了一个没人监听的端口", "The system proxy points at a port nobody listens on",
            "diag_proxy_other", "系统设置了别的代理：{0}", "Another proxy is set: {0}",
            "diag_fixed", "（已修复）", " (fixed)",
            "diag_sub_none", "没有订阅", "No subscription",
            "diag_sub_expired", "订阅已过期", "The subscription has expired",
            "diag_sub_used", "订阅流量已用完", "The subscription's data is used up",
            "diag_sub_ok", "订阅正常：{0}", "Subscription OK: {0}",
            "diag_skip", "网络不通，跳过线路检测", "No network; line check skipped",
            "diag_line_ok", "线路畅通（{0} ms）", "The line works ({0} ms)",
            "diag_line_bad", "线路不通", "The line is dead",
            "diag_nodes_ok", "{0}/{1} 个节点能连上", "{0} of {1} nodes reachable",
            "diag_nodes_bad", "节点都连不上", "No node is reachable",
        };
    }
}
